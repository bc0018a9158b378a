/*
 * Registers a fixed list of connections by passing pairs of string ids to Tree.Connect, spread
 * over seven private parameterless methods, Links9 through Links15, of the partial class
 * CleanTree. Most calls come in runs of six, where consecutive ids own N to own N+5 are each
 * paired with the id a fixed offset higher, usually 6, 12, 18, 24, 30 or 36. Chains form when one
 * run's second ids become the first ids of the next run. Some runs also pair their members with a
 * shared id set: own9423 to own9433 or own9435 to own9445 in steps of 2, or sp0 to sp5 with suffix
 * _4, _5 or _6. A run often carries on from the end of one method into the start of the next, so
 * one group can span two methods.
 */
using PassiveTree;
namespace PassiveTree
{
	public static partial class CleanTree
	{
		/// <summary>
		/// Covers own10217 through own10334. Several groups here fork and meet again. For instance,
		/// own10269 pairs with own10275 and own10281, and both of those pair with own10287, giving
		/// two routes between the same two ids.
		/// </summary>
		private static void Links9()
		{
			// Only four ids, own10217 to own10220, form this run, each paired with the id 6
			// higher. Neither these ids nor own10223 to own10226 take part in any other call in
			// this file.
			Tree.Connect("own10217", "own10223");
			Tree.Connect("own10218", "own10224");
			Tree.Connect("own10219", "own10225");
			Tree.Connect("own10220", "own10226");
			// Each of own10233 to own10238 gets two calls: one to the id 6 higher and one to an sp
			// id with suffix _4. Which of the two comes first varies from id to id. The position
			// in the run fixes the sp prefix, in the order sp2, sp4, sp0, sp1, sp3, sp5, and that
			// same order repeats for the _5 and _6 groups in Links15.
			Tree.Connect("own10233", "sp2_4");
			Tree.Connect("own10233", "own10239");
			Tree.Connect("own10234", "own10240");
			Tree.Connect("own10234", "sp4_4");
			Tree.Connect("own10235", "own10241");
			Tree.Connect("own10235", "sp0_4");
			Tree.Connect("own10236", "sp1_4");
			Tree.Connect("own10236", "own10242");
			Tree.Connect("own10237", "own10243");
			Tree.Connect("own10237", "sp3_4");
			Tree.Connect("own10238", "own10244");
			Tree.Connect("own10238", "sp5_4");
			// Extends the six chains just started by one more step of 6, ending at own10245 to
			// own10250.
			Tree.Connect("own10239", "own10245");
			Tree.Connect("own10240", "own10246");
			Tree.Connect("own10241", "own10247");
			Tree.Connect("own10242", "own10248");
			Tree.Connect("own10243", "own10249");
			Tree.Connect("own10244", "own10250");
			// own10251 to own10256 jump 12 to own10263 to own10268, the ids that own10257 to
			// own10262 reach below with a step of 6. As a result, each of own10263 to own10268 is
			// the second argument of two calls; for example, own10263 follows both own10251 and
			// own10257.
			Tree.Connect("own10251", "own10263");
			Tree.Connect("own10252", "own10264");
			Tree.Connect("own10253", "own10265");
			Tree.Connect("own10254", "own10266");
			Tree.Connect("own10255", "own10267");
			Tree.Connect("own10256", "own10268");
			Tree.Connect("own10257", "own10263");
			Tree.Connect("own10258", "own10264");
			Tree.Connect("own10259", "own10265");
			Tree.Connect("own10260", "own10266");
			Tree.Connect("own10261", "own10267");
			Tree.Connect("own10262", "own10268");
			// From that meeting point each chain steps 6 to own10269 to own10274, and those ids
			// fork in the next twelve calls.
			Tree.Connect("own10263", "own10269");
			Tree.Connect("own10264", "own10270");
			Tree.Connect("own10265", "own10271");
			Tree.Connect("own10266", "own10272");
			Tree.Connect("own10267", "own10273");
			Tree.Connect("own10268", "own10274");
			// Each of own10269 to own10274 pairs with the ids 6 and 12 higher, in varying order.
			// For example, own10270 is paired with own10282 first and then own10276.
			Tree.Connect("own10269", "own10275");
			Tree.Connect("own10269", "own10281");
			Tree.Connect("own10270", "own10282");
			Tree.Connect("own10270", "own10276");
			Tree.Connect("own10271", "own10283");
			Tree.Connect("own10271", "own10277");
			Tree.Connect("own10272", "own10278");
			Tree.Connect("own10272", "own10284");
			Tree.Connect("own10273", "own10279");
			Tree.Connect("own10273", "own10285");
			Tree.Connect("own10274", "own10280");
			Tree.Connect("own10274", "own10286");
			// The 6-ahead branch jumps 12 and the 12-ahead branch steps 6, so both arrive at
			// own10287 to own10292. For position 0 this gives own10269 to own10275 to own10287,
			// and own10269 to own10281 to own10287.
			Tree.Connect("own10275", "own10287");
			Tree.Connect("own10276", "own10288");
			Tree.Connect("own10277", "own10289");
			Tree.Connect("own10278", "own10290");
			Tree.Connect("own10279", "own10291");
			Tree.Connect("own10280", "own10292");
			Tree.Connect("own10281", "own10287");
			Tree.Connect("own10282", "own10288");
			Tree.Connect("own10283", "own10289");
			Tree.Connect("own10284", "own10290");
			Tree.Connect("own10285", "own10291");
			Tree.Connect("own10286", "own10292");
			// Each of own10299 to own10304 gets three calls. One goes to a shared id given by 9435
			// plus twice the position, so own10299 pairs with own9435 and own10304 with own9445.
			// The other two go to the ids 6 and 18 ahead.
			Tree.Connect("own10299", "own9435");
			Tree.Connect("own10299", "own10305");
			Tree.Connect("own10299", "own10317");
			Tree.Connect("own10300", "own10318");
			Tree.Connect("own10300", "own10306");
			Tree.Connect("own10300", "own9437");
			Tree.Connect("own10301", "own10319");
			Tree.Connect("own10301", "own10307");
			Tree.Connect("own10301", "own9439");
			Tree.Connect("own10302", "own9441");
			Tree.Connect("own10302", "own10308");
			Tree.Connect("own10302", "own10320");
			Tree.Connect("own10303", "own9443");
			Tree.Connect("own10303", "own10309");
			Tree.Connect("own10303", "own10321");
			Tree.Connect("own10304", "own9445");
			Tree.Connect("own10304", "own10310");
			Tree.Connect("own10304", "own10322");
			// The 6-ahead branch takes a step of 6 to own10311 to own10316 and then a step of 18
			// to own10329 to own10334.
			Tree.Connect("own10305", "own10311");
			Tree.Connect("own10306", "own10312");
			Tree.Connect("own10307", "own10313");
			Tree.Connect("own10308", "own10314");
			Tree.Connect("own10309", "own10315");
			Tree.Connect("own10310", "own10316");
			Tree.Connect("own10311", "own10329");
			Tree.Connect("own10312", "own10330");
			Tree.Connect("own10313", "own10331");
			Tree.Connect("own10314", "own10332");
			Tree.Connect("own10315", "own10333");
			Tree.Connect("own10316", "own10334");
			// The 18-ahead branch steps 6 twice, for example from own10317 via own10323 to
			// own10329. Both branches therefore end on own10329 to own10334.
			Tree.Connect("own10317", "own10323");
			Tree.Connect("own10318", "own10324");
			Tree.Connect("own10319", "own10325");
			Tree.Connect("own10320", "own10326");
			Tree.Connect("own10321", "own10327");
			Tree.Connect("own10322", "own10328");
			Tree.Connect("own10323", "own10329");
			Tree.Connect("own10324", "own10330");
			Tree.Connect("own10325", "own10331");
			Tree.Connect("own10326", "own10332");
			Tree.Connect("own10327", "own10333");
			Tree.Connect("own10328", "own10334");
		}
		/// <summary>
		/// Covers own10335 to own10469. Its last run, the 6-steps from own10465 to own10470, is
		/// finished by the first call of Links11, which pairs own10470 with own10476.
		/// </summary>
		private static void Links10()
		{
			// own10335 to own10340 each pair with the id 6 ahead and with one of own9423 to
			// own9433, stepping by 2 per position: position 0 gives own9423 and position 5 gives
			// own9433. The same six shared ids are paired again by own10353 to own10358 below and
			// by the ends of the own10429 chains.
			Tree.Connect("own10335", "own9423");
			Tree.Connect("own10335", "own10341");
			Tree.Connect("own10336", "own10342");
			Tree.Connect("own10336", "own9425");
			Tree.Connect("own10337", "own10343");
			Tree.Connect("own10337", "own9427");
			Tree.Connect("own10338", "own9429");
			Tree.Connect("own10338", "own10344");
			Tree.Connect("own10339", "own10345");
			Tree.Connect("own10339", "own9431");
			Tree.Connect("own10340", "own10346");
			Tree.Connect("own10340", "own9433");
			// A single step of 6. own10347 to own10352 take no further part in this file.
			Tree.Connect("own10341", "own10347");
			Tree.Connect("own10342", "own10348");
			Tree.Connect("own10343", "own10349");
			Tree.Connect("own10344", "own10350");
			Tree.Connect("own10345", "own10351");
			Tree.Connect("own10346", "own10352");
			// Has the same shape as the own10335 group but with a longer tail of three more steps
			// of 6. For example, own10353 reaches own10371 by way of own10359 and own10365.
			Tree.Connect("own10353", "own9423");
			Tree.Connect("own10353", "own10359");
			Tree.Connect("own10354", "own9425");
			Tree.Connect("own10354", "own10360");
			Tree.Connect("own10355", "own9427");
			Tree.Connect("own10355", "own10361");
			Tree.Connect("own10356", "own9429");
			Tree.Connect("own10356", "own10362");
			Tree.Connect("own10357", "own9431");
			Tree.Connect("own10357", "own10363");
			Tree.Connect("own10358", "own9433");
			Tree.Connect("own10358", "own10364");
			Tree.Connect("own10359", "own10365");
			Tree.Connect("own10360", "own10366");
			Tree.Connect("own10361", "own10367");
			Tree.Connect("own10362", "own10368");
			Tree.Connect("own10363", "own10369");
			Tree.Connect("own10364", "own10370");
			Tree.Connect("own10365", "own10371");
			Tree.Connect("own10366", "own10372");
			Tree.Connect("own10367", "own10373");
			Tree.Connect("own10368", "own10374");
			Tree.Connect("own10369", "own10375");
			Tree.Connect("own10370", "own10376");
			// own10404 has no run of its own here. It pairs with two ids 6 apart, own9957 and
			// own9963, and neither of those appears anywhere else in this file.
			Tree.Connect("own10404", "own9957");
			Tree.Connect("own10404", "own9963");
			// Two steps of 6 take own10411 to own10416 to own10423 to own10428. Those end ids are
			// not used again in this file.
			Tree.Connect("own10411", "own10417");
			Tree.Connect("own10412", "own10418");
			Tree.Connect("own10413", "own10419");
			Tree.Connect("own10414", "own10420");
			Tree.Connect("own10415", "own10421");
			Tree.Connect("own10416", "own10422");
			Tree.Connect("own10417", "own10423");
			Tree.Connect("own10418", "own10424");
			Tree.Connect("own10419", "own10425");
			Tree.Connect("own10420", "own10426");
			Tree.Connect("own10421", "own10427");
			Tree.Connect("own10422", "own10428");
			// Only positions 0, 3, 4 and 5 of this run start chains: own10429, own10432, own10433
			// and own10434. Each chain takes four steps of 6 and then lands on the shared id for
			// its position. own10429 reaches own9423 via own10435, own10441, own10447 and
			// own10453. own10432 to own10434 end at own9429, own9431 and own9433.
			Tree.Connect("own10429", "own10435");
			Tree.Connect("own10432", "own10438");
			Tree.Connect("own10433", "own10439");
			Tree.Connect("own10434", "own10440");
			Tree.Connect("own10435", "own10441");
			Tree.Connect("own10438", "own10444");
			Tree.Connect("own10439", "own10445");
			Tree.Connect("own10440", "own10446");
			Tree.Connect("own10441", "own10447");
			// own10442 and own10443 are each paired with two adjacent ids far above this file's
			// range, own11278 and own11279, and own11334 and own11335, with the higher id given
			// first.
			Tree.Connect("own10442", "own11279");
			Tree.Connect("own10442", "own11278");
			Tree.Connect("own10443", "own11335");
			Tree.Connect("own10443", "own11334");
			// Continues the own10429 chains. The calls are listed by id rather than chain by
			// chain, so one chain's steps are interleaved with the others'.
			Tree.Connect("own10444", "own10450");
			Tree.Connect("own10445", "own10451");
			Tree.Connect("own10446", "own10452");
			Tree.Connect("own10447", "own10453");
			Tree.Connect("own10450", "own10456");
			Tree.Connect("own10451", "own10457");
			Tree.Connect("own10452", "own10458");
			// This is the final hop of each chain onto the shared id that matches its position.
			Tree.Connect("own10453", "own9423");
			Tree.Connect("own10456", "own9429");
			Tree.Connect("own10457", "own9431");
			Tree.Connect("own10458", "own9433");
			// own10459 to own10464 fork to the ids 6 and 30 ahead. The 6-ahead branch goes on
			// through own10471 to own10476 and ends at own10483 to own10488. The 30-ahead ids
			// own10489 to own10494 step 6 to own10495 to own10500 in Links11.
			Tree.Connect("own10459", "own10465");
			Tree.Connect("own10459", "own10489");
			Tree.Connect("own10460", "own10490");
			Tree.Connect("own10460", "own10466");
			Tree.Connect("own10461", "own10491");
			Tree.Connect("own10461", "own10467");
			Tree.Connect("own10462", "own10468");
			Tree.Connect("own10462", "own10492");
			Tree.Connect("own10463", "own10493");
			Tree.Connect("own10463", "own10469");
			Tree.Connect("own10464", "own10494");
			Tree.Connect("own10464", "own10470");
			// These are five of the six 6-steps from own10465 to own10469; the sixth, own10470 to
			// own10476, opens Links11.
			Tree.Connect("own10465", "own10471");
			Tree.Connect("own10466", "own10472");
			Tree.Connect("own10467", "own10473");
			Tree.Connect("own10468", "own10474");
			Tree.Connect("own10469", "own10475");
		}
		/// <summary>
		/// Covers own10470 to own10575. Its last three calls, own10573 to own10575 each stepping
		/// 18, are completed by the first three calls of Links12.
		/// </summary>
		private static void Links11()
		{
			// Closes the step-6 run left open at the end of Links10.
			Tree.Connect("own10470", "own10476");
			// The 6-ahead branch of the own10459 fork ends here with a step of 12 to own10483 to
			// own10488.
			Tree.Connect("own10471", "own10483");
			Tree.Connect("own10472", "own10484");
			Tree.Connect("own10473", "own10485");
			Tree.Connect("own10474", "own10486");
			Tree.Connect("own10475", "own10487");
			Tree.Connect("own10476", "own10488");
			// own10477 to own10482 step 18 and own10489 to own10494 step 6, both landing on
			// own10495 to own10500. Each of those ids is therefore the second argument twice; for
			// example, own10495 follows both own10477 and own10489.
			Tree.Connect("own10477", "own10495");
			Tree.Connect("own10478", "own10496");
			Tree.Connect("own10479", "own10497");
			Tree.Connect("own10480", "own10498");
			Tree.Connect("own10481", "own10499");
			Tree.Connect("own10482", "own10500");
			Tree.Connect("own10489", "own10495");
			Tree.Connect("own10490", "own10496");
			Tree.Connect("own10491", "own10497");
			Tree.Connect("own10492", "own10498");
			Tree.Connect("own10493", "own10499");
			Tree.Connect("own10494", "own10500");
			// own10501 to own10506 step 6 and then 24 to reach own10531 to own10536. own10519 to
			// own10524 reach the same ids with two steps of 6. For position 0, the two routes are
			// own10501 via own10507, and own10519 via own10525, both ending at own10531.
			Tree.Connect("own10501", "own10507");
			Tree.Connect("own10502", "own10508");
			Tree.Connect("own10503", "own10509");
			Tree.Connect("own10504", "own10510");
			Tree.Connect("own10505", "own10511");
			Tree.Connect("own10506", "own10512");
			Tree.Connect("own10507", "own10531");
			Tree.Connect("own10508", "own10532");
			Tree.Connect("own10509", "own10533");
			Tree.Connect("own10510", "own10534");
			Tree.Connect("own10511", "own10535");
			Tree.Connect("own10512", "own10536");
			Tree.Connect("own10519", "own10525");
			Tree.Connect("own10520", "own10526");
			Tree.Connect("own10521", "own10527");
			Tree.Connect("own10522", "own10528");
			Tree.Connect("own10523", "own10529");
			Tree.Connect("own10524", "own10530");
			Tree.Connect("own10525", "own10531");
			Tree.Connect("own10526", "own10532");
			Tree.Connect("own10527", "own10533");
			Tree.Connect("own10528", "own10534");
			Tree.Connect("own10529", "own10535");
			Tree.Connect("own10530", "own10536");
			// The meeting ids fork again, to 6 ahead and 36 ahead. For example, own10531 pairs
			// with own10537 and own10567. The 6-ahead branch takes one more step of 6 to own10543
			// to own10548 and stops there.
			Tree.Connect("own10531", "own10537");
			Tree.Connect("own10531", "own10567");
			Tree.Connect("own10532", "own10568");
			Tree.Connect("own10532", "own10538");
			Tree.Connect("own10533", "own10569");
			Tree.Connect("own10533", "own10539");
			Tree.Connect("own10534", "own10540");
			Tree.Connect("own10534", "own10570");
			Tree.Connect("own10535", "own10571");
			Tree.Connect("own10535", "own10541");
			Tree.Connect("own10536", "own10572");
			Tree.Connect("own10536", "own10542");
			Tree.Connect("own10537", "own10543");
			Tree.Connect("own10538", "own10544");
			Tree.Connect("own10539", "own10545");
			Tree.Connect("own10540", "own10546");
			Tree.Connect("own10541", "own10547");
			Tree.Connect("own10542", "own10548");
			// A separate two-step chain, for example own10549 via own10555 to own10561. None of
			// these ids is paired with anything else in this file.
			Tree.Connect("own10549", "own10555");
			Tree.Connect("own10550", "own10556");
			Tree.Connect("own10551", "own10557");
			Tree.Connect("own10552", "own10558");
			Tree.Connect("own10553", "own10559");
			Tree.Connect("own10554", "own10560");
			Tree.Connect("own10555", "own10561");
			Tree.Connect("own10556", "own10562");
			Tree.Connect("own10557", "own10563");
			Tree.Connect("own10558", "own10564");
			Tree.Connect("own10559", "own10565");
			Tree.Connect("own10560", "own10566");
			// The 36-ahead branch continues with a step of 6 to own10573 to own10578 and then a
			// step of 18 to own10591 to own10596. The last three of those 18-steps are in Links12.
			Tree.Connect("own10567", "own10573");
			Tree.Connect("own10568", "own10574");
			Tree.Connect("own10569", "own10575");
			Tree.Connect("own10570", "own10576");
			Tree.Connect("own10571", "own10577");
			Tree.Connect("own10572", "own10578");
			Tree.Connect("own10573", "own10591");
			Tree.Connect("own10574", "own10592");
			Tree.Connect("own10575", "own10593");
		}
		/// <summary>
		/// Covers own10576 to own10675. It ends with the first of six 6-steps from own10675 to
		/// own10680; Links13 completes the rest.
		/// </summary>
		private static void Links12()
		{
			// Finishes the 18-steps begun at the end of Links11.
			Tree.Connect("own10576", "own10594");
			Tree.Connect("own10577", "own10595");
			Tree.Connect("own10578", "own10596");
			// own10579 to own10584 pair with the ids 6 and 12 ahead. The 12-ahead ids own10591 to
			// own10596 are the ones the own10573 chain reached, so each is the second argument
			// twice; for example, own10591 follows both own10573 and own10579. The 6-ahead ids
			// own10585 to own10590 go no further.
			Tree.Connect("own10579", "own10585");
			Tree.Connect("own10579", "own10591");
			Tree.Connect("own10580", "own10592");
			Tree.Connect("own10580", "own10586");
			Tree.Connect("own10581", "own10593");
			Tree.Connect("own10581", "own10587");
			Tree.Connect("own10582", "own10588");
			Tree.Connect("own10582", "own10594");
			Tree.Connect("own10583", "own10595");
			Tree.Connect("own10583", "own10589");
			Tree.Connect("own10584", "own10596");
			Tree.Connect("own10584", "own10590");
			// Three steps of 6 start from own10597 to own10602. The third step runs for positions
			// 0, 1, 3, 4 and 5, so own10611 ends its chain after two steps and own10617 appears in
			// no call.
			Tree.Connect("own10597", "own10603");
			Tree.Connect("own10598", "own10604");
			Tree.Connect("own10599", "own10605");
			Tree.Connect("own10600", "own10606");
			Tree.Connect("own10601", "own10607");
			Tree.Connect("own10602", "own10608");
			Tree.Connect("own10603", "own10609");
			Tree.Connect("own10604", "own10610");
			Tree.Connect("own10605", "own10611");
			Tree.Connect("own10606", "own10612");
			Tree.Connect("own10607", "own10613");
			Tree.Connect("own10608", "own10614");
			Tree.Connect("own10609", "own10615");
			Tree.Connect("own10610", "own10616");
			Tree.Connect("own10612", "own10618");
			Tree.Connect("own10613", "own10619");
			Tree.Connect("own10614", "own10620");
			// own10621 to own10626 step 6 and then 12, while own10633 to own10638 step 6 once, so
			// both reach own10639 to own10644. For example, own10621 goes via own10627 to
			// own10639, and own10633 goes straight to own10639.
			Tree.Connect("own10621", "own10627");
			Tree.Connect("own10622", "own10628");
			Tree.Connect("own10623", "own10629");
			Tree.Connect("own10624", "own10630");
			Tree.Connect("own10625", "own10631");
			Tree.Connect("own10626", "own10632");
			Tree.Connect("own10627", "own10639");
			Tree.Connect("own10628", "own10640");
			Tree.Connect("own10629", "own10641");
			Tree.Connect("own10630", "own10642");
			Tree.Connect("own10631", "own10643");
			Tree.Connect("own10632", "own10644");
			Tree.Connect("own10633", "own10639");
			Tree.Connect("own10634", "own10640");
			Tree.Connect("own10635", "own10641");
			Tree.Connect("own10636", "own10642");
			Tree.Connect("own10637", "own10643");
			Tree.Connect("own10638", "own10644");
			// own10645 to own10650 pair with the ids 30 and 48 ahead, and own10651 to own10656
			// pair with the ids 18 and 48 ahead. Together they fill own10693 to own10704 as one
			// block of twelve, which Links13 folds into own10705 to own10710.
			Tree.Connect("own10645", "own10675");
			Tree.Connect("own10645", "own10693");
			Tree.Connect("own10646", "own10676");
			Tree.Connect("own10646", "own10694");
			Tree.Connect("own10647", "own10677");
			Tree.Connect("own10647", "own10695");
			Tree.Connect("own10648", "own10678");
			Tree.Connect("own10648", "own10696");
			Tree.Connect("own10649", "own10679");
			Tree.Connect("own10649", "own10697");
			Tree.Connect("own10650", "own10680");
			Tree.Connect("own10650", "own10698");
			// The 18-ahead ids own10669 to own10674 are also reached by the two-step chains from
			// own10657 to own10662 below. For example, own10651 and own10663 both lead to
			// own10669.
			Tree.Connect("own10651", "own10669");
			Tree.Connect("own10651", "own10699");
			Tree.Connect("own10652", "own10700");
			Tree.Connect("own10652", "own10670");
			Tree.Connect("own10653", "own10701");
			Tree.Connect("own10653", "own10671");
			Tree.Connect("own10654", "own10672");
			Tree.Connect("own10654", "own10702");
			Tree.Connect("own10655", "own10703");
			Tree.Connect("own10655", "own10673");
			Tree.Connect("own10656", "own10704");
			Tree.Connect("own10656", "own10674");
			Tree.Connect("own10657", "own10663");
			Tree.Connect("own10658", "own10664");
			Tree.Connect("own10659", "own10665");
			Tree.Connect("own10660", "own10666");
			Tree.Connect("own10661", "own10667");
			Tree.Connect("own10662", "own10668");
			Tree.Connect("own10663", "own10669");
			Tree.Connect("own10664", "own10670");
			Tree.Connect("own10665", "own10671");
			Tree.Connect("own10666", "own10672");
			Tree.Connect("own10667", "own10673");
			Tree.Connect("own10668", "own10674");
			// The first of the 6-steps from the 30-ahead ids own10675 to own10680. The rest open
			// Links13, followed by a second step of 6 to own10687 to own10692.
			Tree.Connect("own10675", "own10681");
		}
		/// <summary>
		/// Covers own10676 to own10775. The step from own10776 is left to the start of Links14.
		/// </summary>
		private static void Links13()
		{
			Tree.Connect("own10676", "own10682");
			Tree.Connect("own10677", "own10683");
			Tree.Connect("own10678", "own10684");
			Tree.Connect("own10679", "own10685");
			Tree.Connect("own10680", "own10686");
			Tree.Connect("own10681", "own10687");
			Tree.Connect("own10682", "own10688");
			Tree.Connect("own10683", "own10689");
			Tree.Connect("own10684", "own10690");
			Tree.Connect("own10685", "own10691");
			Tree.Connect("own10686", "own10692");
			// The twelve 48-ahead ids meet in pairs: own10693 steps 12 and own10699 steps 6, both
			// to own10705, and likewise up to own10710.
			Tree.Connect("own10693", "own10705");
			Tree.Connect("own10694", "own10706");
			Tree.Connect("own10695", "own10707");
			Tree.Connect("own10696", "own10708");
			Tree.Connect("own10697", "own10709");
			Tree.Connect("own10698", "own10710");
			Tree.Connect("own10699", "own10705");
			Tree.Connect("own10700", "own10706");
			Tree.Connect("own10701", "own10707");
			Tree.Connect("own10702", "own10708");
			Tree.Connect("own10703", "own10709");
			Tree.Connect("own10704", "own10710");
			// own10711 to own10716 fork to the ids 6 and 36 ahead. The 6-ahead branch takes four
			// steps of 6 to own10735 to own10740, which then fork to 6 and 24 ahead. The 36-ahead
			// branch takes two steps of 6 and so meets those 24-ahead ids at own10759 to own10764.
			Tree.Connect("own10711", "own10717");
			Tree.Connect("own10711", "own10747");
			Tree.Connect("own10712", "own10748");
			Tree.Connect("own10712", "own10718");
			Tree.Connect("own10713", "own10749");
			Tree.Connect("own10713", "own10719");
			Tree.Connect("own10714", "own10720");
			Tree.Connect("own10714", "own10750");
			Tree.Connect("own10715", "own10721");
			Tree.Connect("own10715", "own10751");
			Tree.Connect("own10716", "own10722");
			Tree.Connect("own10716", "own10752");
			Tree.Connect("own10717", "own10723");
			Tree.Connect("own10718", "own10724");
			Tree.Connect("own10719", "own10725");
			Tree.Connect("own10720", "own10726");
			Tree.Connect("own10721", "own10727");
			Tree.Connect("own10722", "own10728");
			Tree.Connect("own10723", "own10729");
			Tree.Connect("own10724", "own10730");
			Tree.Connect("own10725", "own10731");
			Tree.Connect("own10726", "own10732");
			Tree.Connect("own10727", "own10733");
			Tree.Connect("own10728", "own10734");
			Tree.Connect("own10729", "own10735");
			Tree.Connect("own10730", "own10736");
			Tree.Connect("own10731", "own10737");
			Tree.Connect("own10732", "own10738");
			Tree.Connect("own10733", "own10739");
			Tree.Connect("own10734", "own10740");
			// For position 0, own10735 pairs with own10741, which is not paired again in this
			// file, and with own10759, the id that the own10747 branch reaches by way of own10753.
			Tree.Connect("own10735", "own10741");
			Tree.Connect("own10735", "own10759");
			Tree.Connect("own10736", "own10760");
			Tree.Connect("own10736", "own10742");
			Tree.Connect("own10737", "own10761");
			Tree.Connect("own10737", "own10743");
			Tree.Connect("own10738", "own10744");
			Tree.Connect("own10738", "own10762");
			Tree.Connect("own10739", "own10763");
			Tree.Connect("own10739", "own10745");
			Tree.Connect("own10740", "own10764");
			Tree.Connect("own10740", "own10746");
			Tree.Connect("own10747", "own10753");
			Tree.Connect("own10748", "own10754");
			Tree.Connect("own10749", "own10755");
			Tree.Connect("own10750", "own10756");
			Tree.Connect("own10751", "own10757");
			Tree.Connect("own10752", "own10758");
			Tree.Connect("own10753", "own10759");
			Tree.Connect("own10754", "own10760");
			Tree.Connect("own10755", "own10761");
			Tree.Connect("own10756", "own10762");
			Tree.Connect("own10757", "own10763");
			Tree.Connect("own10758", "own10764");
			// Each of own10765 to own10770 gets three calls, to the ids 6, 18 and 30 ahead. The
			// three branches meet again in Links14 at own10819 to own10830.
			Tree.Connect("own10765", "own10771");
			Tree.Connect("own10765", "own10783");
			Tree.Connect("own10765", "own10795");
			Tree.Connect("own10766", "own10784");
			Tree.Connect("own10766", "own10772");
			Tree.Connect("own10766", "own10796");
			Tree.Connect("own10767", "own10785");
			Tree.Connect("own10767", "own10773");
			Tree.Connect("own10767", "own10797");
			Tree.Connect("own10768", "own10774");
			Tree.Connect("own10768", "own10786");
			Tree.Connect("own10768", "own10798");
			Tree.Connect("own10769", "own10787");
			Tree.Connect("own10769", "own10799");
			Tree.Connect("own10769", "own10775");
			Tree.Connect("own10770", "own10788");
			Tree.Connect("own10770", "own10800");
			Tree.Connect("own10770", "own10776");
			// The 6-ahead branch takes another step of 6 to own10777 to own10782. Position 5 of
			// this step opens Links14.
			Tree.Connect("own10771", "own10777");
			Tree.Connect("own10772", "own10778");
			Tree.Connect("own10773", "own10779");
			Tree.Connect("own10774", "own10780");
			Tree.Connect("own10775", "own10781");
		}
		/// <summary>
		/// Covers own10776 to own10875. The three 6-steps from own10876 to own10878 are left to
		/// Links15.
		/// </summary>
		private static void Links14()
		{
			Tree.Connect("own10776", "own10782");
			// The first branch of the own10765 fork jumps 30 to own10807 to own10812 and then
			// steps 6 to own10813 to own10818.
			Tree.Connect("own10777", "own10807");
			Tree.Connect("own10778", "own10808");
			Tree.Connect("own10779", "own10809");
			Tree.Connect("own10780", "own10810");
			Tree.Connect("own10781", "own10811");
			Tree.Connect("own10782", "own10812");
			// The 18-ahead branch steps 6 and then 36, landing on own10825 to own10830. For
			// position 0 this runs own10783, own10789, own10825.
			Tree.Connect("own10783", "own10789");
			Tree.Connect("own10784", "own10790");
			Tree.Connect("own10785", "own10791");
			Tree.Connect("own10786", "own10792");
			Tree.Connect("own10787", "own10793");
			Tree.Connect("own10788", "own10794");
			Tree.Connect("own10789", "own10825");
			Tree.Connect("own10790", "own10826");
			Tree.Connect("own10791", "own10827");
			Tree.Connect("own10792", "own10828");
			Tree.Connect("own10793", "own10829");
			Tree.Connect("own10794", "own10830");
			// The 30-ahead branch steps 6 and then 18, landing on own10819 to own10824. For
			// position 0 this runs own10795, own10801, own10819.
			Tree.Connect("own10795", "own10801");
			Tree.Connect("own10796", "own10802");
			Tree.Connect("own10797", "own10803");
			Tree.Connect("own10798", "own10804");
			Tree.Connect("own10799", "own10805");
			Tree.Connect("own10800", "own10806");
			Tree.Connect("own10801", "own10819");
			Tree.Connect("own10802", "own10820");
			Tree.Connect("own10803", "own10821");
			Tree.Connect("own10804", "own10822");
			Tree.Connect("own10805", "own10823");
			Tree.Connect("own10806", "own10824");
			Tree.Connect("own10807", "own10813");
			Tree.Connect("own10808", "own10814");
			Tree.Connect("own10809", "own10815");
			Tree.Connect("own10810", "own10816");
			Tree.Connect("own10811", "own10817");
			Tree.Connect("own10812", "own10818");
			// own10813 to own10818 pair with the ids 6 and 12 ahead, which are exactly the end ids
			// of the other two branches. For position 0, all three branches from own10765
			// therefore meet at own10819 and own10825.
			Tree.Connect("own10813", "own10819");
			Tree.Connect("own10813", "own10825");
			Tree.Connect("own10814", "own10820");
			Tree.Connect("own10814", "own10826");
			Tree.Connect("own10815", "own10821");
			Tree.Connect("own10815", "own10827");
			Tree.Connect("own10816", "own10822");
			Tree.Connect("own10816", "own10828");
			Tree.Connect("own10817", "own10823");
			Tree.Connect("own10817", "own10829");
			Tree.Connect("own10818", "own10824");
			Tree.Connect("own10818", "own10830");
			// own10831 to own10836 and own10849 to own10854 both pair, by position, with own9435
			// to own9445 in steps of 2. The own10299 group in Links9 uses the same shared ids, so
			// each of those six ids is the second argument of three calls in this file.
			Tree.Connect("own10831", "own9435");
			Tree.Connect("own10831", "own10837");
			Tree.Connect("own10832", "own9437");
			Tree.Connect("own10832", "own10838");
			Tree.Connect("own10833", "own9439");
			Tree.Connect("own10833", "own10839");
			Tree.Connect("own10834", "own9441");
			Tree.Connect("own10834", "own10840");
			Tree.Connect("own10835", "own10841");
			Tree.Connect("own10835", "own9443");
			Tree.Connect("own10836", "own10842");
			Tree.Connect("own10836", "own9445");
			// One step of 6 ends the own10831 chains at own10843 to own10848.
			Tree.Connect("own10837", "own10843");
			Tree.Connect("own10838", "own10844");
			Tree.Connect("own10839", "own10845");
			Tree.Connect("own10840", "own10846");
			Tree.Connect("own10841", "own10847");
			Tree.Connect("own10842", "own10848");
			Tree.Connect("own10849", "own9435");
			Tree.Connect("own10849", "own10855");
			Tree.Connect("own10850", "own10856");
			Tree.Connect("own10850", "own9437");
			Tree.Connect("own10851", "own10857");
			Tree.Connect("own10851", "own9439");
			Tree.Connect("own10852", "own9441");
			Tree.Connect("own10852", "own10858");
			Tree.Connect("own10853", "own9443");
			Tree.Connect("own10853", "own10859");
			Tree.Connect("own10854", "own9445");
			Tree.Connect("own10854", "own10860");
			// The own10849 chains fork at own10855 to own10860 to the ids 6 and 18 ahead. Neither
			// branch rejoins within this file: the 6-ahead branch stops at own10867 to own10872,
			// and the 18-ahead branch stops at own10879 to own10884 after one more step of 6.
			Tree.Connect("own10855", "own10861");
			Tree.Connect("own10855", "own10873");
			Tree.Connect("own10856", "own10874");
			Tree.Connect("own10856", "own10862");
			Tree.Connect("own10857", "own10875");
			Tree.Connect("own10857", "own10863");
			Tree.Connect("own10858", "own10864");
			Tree.Connect("own10858", "own10876");
			Tree.Connect("own10859", "own10865");
			Tree.Connect("own10859", "own10877");
			Tree.Connect("own10860", "own10866");
			Tree.Connect("own10860", "own10878");
			Tree.Connect("own10861", "own10867");
			Tree.Connect("own10862", "own10868");
			Tree.Connect("own10863", "own10869");
			Tree.Connect("own10864", "own10870");
			Tree.Connect("own10865", "own10871");
			Tree.Connect("own10866", "own10872");
			Tree.Connect("own10873", "own10879");
			Tree.Connect("own10874", "own10880");
			Tree.Connect("own10875", "own10881");
		}
		/// <summary>
		/// Covers own10876 to own10981. It is the only method here that uses the sp ids with
		/// suffixes _5 and _6.
		/// </summary>
		private static void Links15()
		{
			// These are the last three 6-steps of the own10873 run that started in Links14.
			Tree.Connect("own10876", "own10882");
			Tree.Connect("own10877", "own10883");
			Tree.Connect("own10878", "own10884");
			// Each of own10885 to own10890 gets three calls: an sp id with suffix _5, chosen by
			// position in the same prefix order as the _4 group, plus the ids 6 and 12 ahead. The
			// two own branches meet at own10909 to own10914. One route steps 6 and then 18; the
			// other steps 12 and then 6 twice, for example own10885 via own10897 and own10903.
			Tree.Connect("own10885", "sp2_5");
			Tree.Connect("own10885", "own10891");
			Tree.Connect("own10885", "own10897");
			Tree.Connect("own10886", "own10892");
			Tree.Connect("own10886", "own10898");
			Tree.Connect("own10886", "sp4_5");
			Tree.Connect("own10887", "own10893");
			Tree.Connect("own10887", "own10899");
			Tree.Connect("own10887", "sp0_5");
			Tree.Connect("own10888", "sp1_5");
			Tree.Connect("own10888", "own10894");
			Tree.Connect("own10888", "own10900");
			Tree.Connect("own10889", "own10901");
			Tree.Connect("own10889", "sp3_5");
			Tree.Connect("own10889", "own10895");
			Tree.Connect("own10890", "own10902");
			Tree.Connect("own10890", "sp5_5");
			Tree.Connect("own10890", "own10896");
			Tree.Connect("own10891", "own10909");
			Tree.Connect("own10892", "own10910");
			Tree.Connect("own10893", "own10911");
			Tree.Connect("own10894", "own10912");
			Tree.Connect("own10895", "own10913");
			Tree.Connect("own10896", "own10914");
			Tree.Connect("own10897", "own10903");
			Tree.Connect("own10898", "own10904");
			Tree.Connect("own10899", "own10905");
			Tree.Connect("own10900", "own10906");
			Tree.Connect("own10901", "own10907");
			Tree.Connect("own10902", "own10908");
			Tree.Connect("own10903", "own10909");
			Tree.Connect("own10904", "own10910");
			Tree.Connect("own10905", "own10911");
			Tree.Connect("own10906", "own10912");
			Tree.Connect("own10907", "own10913");
			Tree.Connect("own10908", "own10914");
			// Has the same three-call shape as the _5 group, now with suffix _6. For example,
			// own10918 pairs with sp1_6, own10924 and own10930.
			Tree.Connect("own10915", "sp2_6");
			Tree.Connect("own10915", "own10921");
			Tree.Connect("own10915", "own10927");
			Tree.Connect("own10916", "sp4_6");
			Tree.Connect("own10916", "own10928");
			Tree.Connect("own10916", "own10922");
			Tree.Connect("own10917", "sp0_6");
			Tree.Connect("own10917", "own10929");
			Tree.Connect("own10917", "own10923");
			Tree.Connect("own10918", "sp1_6");
			Tree.Connect("own10918", "own10924");
			Tree.Connect("own10918", "own10930");
			Tree.Connect("own10919", "sp3_6");
			Tree.Connect("own10919", "own10925");
			Tree.Connect("own10919", "own10931");
			Tree.Connect("own10920", "sp5_6");
			Tree.Connect("own10920", "own10926");
			Tree.Connect("own10920", "own10932");
			// Here the two branches meet one step later. own10921 to own10926 step 18 and then 6,
			// while own10927 to own10932 step 6 and then 12, so both reach own10945 to own10950.
			// For position 0, the routes are own10915 via own10921 and own10939, or via own10927
			// and own10933.
			Tree.Connect("own10921", "own10939");
			Tree.Connect("own10922", "own10940");
			Tree.Connect("own10923", "own10941");
			Tree.Connect("own10924", "own10942");
			Tree.Connect("own10925", "own10943");
			Tree.Connect("own10926", "own10944");
			Tree.Connect("own10927", "own10933");
			Tree.Connect("own10928", "own10934");
			Tree.Connect("own10929", "own10935");
			Tree.Connect("own10930", "own10936");
			Tree.Connect("own10931", "own10937");
			Tree.Connect("own10932", "own10938");
			Tree.Connect("own10933", "own10945");
			Tree.Connect("own10934", "own10946");
			Tree.Connect("own10935", "own10947");
			Tree.Connect("own10936", "own10948");
			Tree.Connect("own10937", "own10949");
			Tree.Connect("own10938", "own10950");
			Tree.Connect("own10939", "own10945");
			Tree.Connect("own10940", "own10946");
			Tree.Connect("own10941", "own10947");
			Tree.Connect("own10942", "own10948");
			Tree.Connect("own10943", "own10949");
			Tree.Connect("own10944", "own10950");
			// own10951 to own10956 pair, by position, with the same six _6 sp ids as the own10915
			// group, so each of those sp ids is the second argument of two calls. Each also steps
			// 6 to own10957 to own10962.
			Tree.Connect("own10951", "sp2_6");
			Tree.Connect("own10951", "own10957");
			Tree.Connect("own10952", "own10958");
			Tree.Connect("own10952", "sp4_6");
			Tree.Connect("own10953", "own10959");
			Tree.Connect("own10953", "sp0_6");
			Tree.Connect("own10954", "sp1_6");
			Tree.Connect("own10954", "own10960");
			Tree.Connect("own10955", "own10961");
			Tree.Connect("own10955", "sp3_6");
			Tree.Connect("own10956", "own10962");
			Tree.Connect("own10956", "sp5_6");
			Tree.Connect("own10957", "own10963");
			Tree.Connect("own10958", "own10964");
			Tree.Connect("own10959", "own10965");
			Tree.Connect("own10960", "own10966");
			Tree.Connect("own10961", "own10967");
			Tree.Connect("own10962", "own10968");
			// own10963 to own10968 fork to the ids 6 and 12 ahead. None of the 6-ahead ids,
			// own10969 to own10974, takes part in another call in this file.
			Tree.Connect("own10963", "own10969");
			Tree.Connect("own10963", "own10975");
			Tree.Connect("own10964", "own10970");
			Tree.Connect("own10964", "own10976");
			Tree.Connect("own10965", "own10971");
			Tree.Connect("own10965", "own10977");
			Tree.Connect("own10966", "own10972");
			Tree.Connect("own10966", "own10978");
			Tree.Connect("own10967", "own10973");
			Tree.Connect("own10967", "own10979");
			Tree.Connect("own10968", "own10974");
			Tree.Connect("own10968", "own10980");
			// Of the 12-ahead ids, only own10975 is paired again in this file, here with own10981.
			Tree.Connect("own10975", "own10981");
		}
	}
}
