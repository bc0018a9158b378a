/*
 * Finishes the +56 copies of the Links18 groups, then adds ladders that tie many own ids to a
 * lower own range around own9318 to own9470. Most of the block is built from rows of six
 * consecutive source ids, which link into the lower range, to ids further up, or both, with those
 * ids linked onward in rows of six. Rows often share targets, so separate sources meet at one
 * node, as own11398 and own11404 do at own11410.
 */
using HarmonyLib;
using UnityEngine;
using Config = BepInEx.Configuration.ConfigFile;
namespace PassiveTree
{
    public static partial class CleanTree
    {
        private static void Links19()
        {
            // Raised copy of the own11311 diamond, rejoining at own11370, which own11255 linked in
            // Links17.
            Tree.Connect("own11367", "own11368");
            Tree.Connect("own11367", "own11369");
            Tree.Connect("own11368", "own11370");
            Tree.Connect("own11369", "own11370");
            // Chain own11373–own11371–own11372–own11374–own11375; own11263 linked both ends in
            // Links17, closing a ring.
            Tree.Connect("own11371", "own11373");
            Tree.Connect("own11371", "own11372");
            Tree.Connect("own11372", "own11374");
            Tree.Connect("own11374", "own11375");
            Tree.Connect("own11376", "own11377");
            Tree.Connect("own11377", "own11379");
            Tree.Connect("own11378", "own11379");
            // own11380–own11385 link lower ids rising by 2 from own9460 to own9470, and sources
            // three apart share one of own11386–own11388, e.g. own11380 and own11383 both link
            // own11386.
            Tree.Connect("own11380", "own9460");
            Tree.Connect("own11380", "own11386");
            Tree.Connect("own11381", "own9462");
            Tree.Connect("own11381", "own11387");
            Tree.Connect("own11382", "own9464");
            Tree.Connect("own11382", "own11388");
            Tree.Connect("own11383", "own9466");
            Tree.Connect("own11383", "own11386");
            Tree.Connect("own11384", "own9468");
            Tree.Connect("own11384", "own11387");
            Tree.Connect("own11385", "own9470");
            Tree.Connect("own11385", "own11388");
            // Two lower links per source; the second targets rise by 2 but start again partway
            // (own9652, own9654, own9656, then own9646, own9648, own9650).
            Tree.Connect("own11392", "own9361");
            Tree.Connect("own11392", "own9652");
            Tree.Connect("own11393", "own9363");
            Tree.Connect("own11393", "own9654");
            Tree.Connect("own11394", "own9359");
            Tree.Connect("own11394", "own9656");
            Tree.Connect("own11395", "own9354");
            Tree.Connect("own11395", "own9646");
            Tree.Connect("own11396", "own9356");
            Tree.Connect("own11396", "own9648");
            Tree.Connect("own11397", "own9358");
            Tree.Connect("own11397", "own9650");
            // Rows own11398–own11403 and own11404–own11409 each link one lower id and meet on
            // own11410–own11415, from own11398 and own11404 at own11410 through own11403 and
            // own11409 at own11415.
            Tree.Connect("own11398", "own9318");
            Tree.Connect("own11398", "own11410");
            Tree.Connect("own11399", "own9320");
            Tree.Connect("own11399", "own11411");
            Tree.Connect("own11400", "own9322");
            Tree.Connect("own11400", "own11412");
            Tree.Connect("own11401", "own9325");
            Tree.Connect("own11401", "own11413");
            Tree.Connect("own11402", "own9327");
            Tree.Connect("own11402", "own11414");
            Tree.Connect("own11403", "own9323");
            Tree.Connect("own11403", "own11415");
            Tree.Connect("own11404", "own9330");
            Tree.Connect("own11404", "own11410");
            Tree.Connect("own11405", "own9332");
            Tree.Connect("own11405", "own11411");
            Tree.Connect("own11406", "own9334");
            Tree.Connect("own11406", "own11412");
            Tree.Connect("own11407", "own9337");
            Tree.Connect("own11407", "own11413");
            Tree.Connect("own11408", "own9339");
            Tree.Connect("own11408", "own11414");
            Tree.Connect("own11409", "own9335");
            Tree.Connect("own11409", "own11415");
            // One more +6 rung from each shared node ends this ladder.
            Tree.Connect("own11410", "own11416");
            Tree.Connect("own11411", "own11417");
            Tree.Connect("own11412", "own11418");
            Tree.Connect("own11413", "own11419");
            Tree.Connect("own11414", "own11420");
            Tree.Connect("own11415", "own11421");
            // own11422–own11427 reuse own9330 to own9335 in the same order as own11404–own11409,
            // so each of those lower ids is linked from two rows; each source also links the ids 6
            // and 18 above itself.
            Tree.Connect("own11422", "own9330");
            Tree.Connect("own11422", "own11428");
            Tree.Connect("own11422", "own11440");
            Tree.Connect("own11423", "own9332");
            Tree.Connect("own11423", "own11429");
            Tree.Connect("own11423", "own11441");
            Tree.Connect("own11424", "own9334");
            Tree.Connect("own11424", "own11430");
            Tree.Connect("own11424", "own11442");
            Tree.Connect("own11425", "own9337");
            Tree.Connect("own11425", "own11431");
            Tree.Connect("own11425", "own11443");
            Tree.Connect("own11426", "own9339");
            Tree.Connect("own11426", "own11432");
            Tree.Connect("own11426", "own11444");
            Tree.Connect("own11427", "own9335");
            Tree.Connect("own11427", "own11433");
            Tree.Connect("own11427", "own11445");
            // The +6 ids step by 18 to own11446–own11451, which own11434–own11439 also link next
            // to their own +18 step.
            Tree.Connect("own11428", "own11446");
            Tree.Connect("own11429", "own11447");
            Tree.Connect("own11430", "own11448");
            Tree.Connect("own11431", "own11449");
            Tree.Connect("own11432", "own11450");
            Tree.Connect("own11433", "own11451");
            Tree.Connect("own11434", "own11446");
            Tree.Connect("own11434", "own11452");
            Tree.Connect("own11435", "own11447");
            Tree.Connect("own11435", "own11453");
            Tree.Connect("own11436", "own11448");
            Tree.Connect("own11436", "own11454");
            Tree.Connect("own11437", "own11449");
            Tree.Connect("own11437", "own11455");
            Tree.Connect("own11438", "own11450");
            Tree.Connect("own11438", "own11456");
            Tree.Connect("own11439", "own11451");
            Tree.Connect("own11439", "own11457");
            // The +18 ids own11440–own11445 step by 18 again.
            Tree.Connect("own11440", "own11458");
            Tree.Connect("own11441", "own11459");
            Tree.Connect("own11442", "own11460");
            Tree.Connect("own11443", "own11461");
            Tree.Connect("own11444", "own11462");
            Tree.Connect("own11445", "own11463");
            // Both branches end on own11464–own11469: own11422–own11440–own11458–own11464 and
            // own11434–own11452–own11464 meet at own11464.
            Tree.Connect("own11452", "own11464");
            Tree.Connect("own11453", "own11465");
            Tree.Connect("own11454", "own11466");
            Tree.Connect("own11455", "own11467");
            Tree.Connect("own11456", "own11468");
            Tree.Connect("own11457", "own11469");
            Tree.Connect("own11458", "own11464");
            Tree.Connect("own11459", "own11465");
            Tree.Connect("own11460", "own11466");
            Tree.Connect("own11461", "own11467");
            Tree.Connect("own11462", "own11468");
            Tree.Connect("own11463", "own11469");
        }
    }
}
