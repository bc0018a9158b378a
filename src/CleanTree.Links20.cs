/*
 * Adds a further run of literal Tree.Connect pairs, again in rows of six consecutive own ids. It
 * opens with a third row on own9330 to own9335, then a row tied to sp ids and to lower own ids,
 * and finishes with ladders of parallel chains that rise by a fixed step per rung. Several chain
 * ends, such as own11548 to own11559 and own11570 to own11575, take no further link in this
 * method.
 */
using HarmonyLib;
using UnityEngine;
using Config = BepInEx.Configuration.ConfigFile;
namespace PassiveTree
{
    public static partial class CleanTree
    {
        private static void Links20()
        {
            // Same three-link shape as own11422–own11427 in Links19, so own9330 is now linked from
            // own11404, own11422 and own11470.
            Tree.Connect("own11470", "own9330");
            Tree.Connect("own11470", "own11476");
            Tree.Connect("own11470", "own11488");
            Tree.Connect("own11471", "own9332");
            Tree.Connect("own11471", "own11477");
            Tree.Connect("own11471", "own11489");
            Tree.Connect("own11472", "own9334");
            Tree.Connect("own11472", "own11478");
            Tree.Connect("own11472", "own11490");
            Tree.Connect("own11473", "own9337");
            Tree.Connect("own11473", "own11479");
            Tree.Connect("own11473", "own11491");
            Tree.Connect("own11474", "own9339");
            Tree.Connect("own11474", "own11480");
            Tree.Connect("own11474", "own11492");
            Tree.Connect("own11475", "own9335");
            Tree.Connect("own11475", "own11481");
            Tree.Connect("own11475", "own11493");
            // Unlike the Links19 row, the branches rejoin:
            // own11470–own11476–own11482–own11488–own11470 is a four-link loop, and each source
            // gets one such loop.
            Tree.Connect("own11476", "own11482");
            Tree.Connect("own11477", "own11483");
            Tree.Connect("own11478", "own11484");
            Tree.Connect("own11479", "own11485");
            Tree.Connect("own11480", "own11486");
            Tree.Connect("own11481", "own11487");
            Tree.Connect("own11482", "own11488");
            Tree.Connect("own11483", "own11489");
            Tree.Connect("own11484", "own11490");
            Tree.Connect("own11485", "own11491");
            Tree.Connect("own11486", "own11492");
            Tree.Connect("own11487", "own11493");
            // own11494–own11499 each link one sp id and one id 6 above; the sp ids do not follow
            // source order (sp2_2, sp4_2, sp0_2, sp3_2, sp5_2, sp1_2), so the pairing comes only
            // from these calls.
            Tree.Connect("own11494", "sp2_2");
            Tree.Connect("own11494", "own11500");
            Tree.Connect("own11495", "sp4_2");
            Tree.Connect("own11495", "own11501");
            Tree.Connect("own11496", "sp0_2");
            Tree.Connect("own11496", "own11502");
            Tree.Connect("own11497", "own11503");
            Tree.Connect("own11497", "sp3_2");
            Tree.Connect("own11498", "sp5_2");
            Tree.Connect("own11498", "own11504");
            Tree.Connect("own11499", "own11505");
            Tree.Connect("own11499", "sp1_2");
            // A second +6 step, then a link into the lower range, again not in source order
            // (own9373, own9375, own9371, own9366, own9368, own9370).
            Tree.Connect("own11500", "own11506");
            Tree.Connect("own11501", "own11507");
            Tree.Connect("own11502", "own11508");
            Tree.Connect("own11503", "own11509");
            Tree.Connect("own11504", "own11510");
            Tree.Connect("own11505", "own11511");
            Tree.Connect("own11506", "own9373");
            Tree.Connect("own11507", "own9375");
            Tree.Connect("own11508", "own9371");
            Tree.Connect("own11509", "own9366");
            Tree.Connect("own11510", "own9368");
            Tree.Connect("own11511", "own9370");
            // Rows own11512–own11517 and own11518–own11523 meet on own11524–own11529, e.g.
            // own11512 (+12) and own11518 (+6) both at own11524.
            Tree.Connect("own11512", "own11524");
            Tree.Connect("own11513", "own11525");
            Tree.Connect("own11514", "own11526");
            Tree.Connect("own11515", "own11527");
            Tree.Connect("own11516", "own11528");
            Tree.Connect("own11517", "own11529");
            Tree.Connect("own11518", "own11524");
            Tree.Connect("own11519", "own11525");
            Tree.Connect("own11520", "own11526");
            Tree.Connect("own11521", "own11527");
            Tree.Connect("own11522", "own11528");
            Tree.Connect("own11523", "own11529");
            // Six parallel chains with two +6 rungs, own11530–own11536–own11542 through
            // own11535–own11541–own11547.
            Tree.Connect("own11530", "own11536");
            Tree.Connect("own11531", "own11537");
            Tree.Connect("own11532", "own11538");
            Tree.Connect("own11533", "own11539");
            Tree.Connect("own11534", "own11540");
            Tree.Connect("own11535", "own11541");
            Tree.Connect("own11536", "own11542");
            Tree.Connect("own11537", "own11543");
            Tree.Connect("own11538", "own11544");
            Tree.Connect("own11539", "own11545");
            Tree.Connect("own11540", "own11546");
            Tree.Connect("own11541", "own11547");
            // Each chain end forks to the ids 6 and 12 above it, e.g. own11542 to own11548 and
            // own11554.
            Tree.Connect("own11542", "own11548");
            Tree.Connect("own11542", "own11554");
            Tree.Connect("own11543", "own11549");
            Tree.Connect("own11543", "own11555");
            Tree.Connect("own11544", "own11550");
            Tree.Connect("own11544", "own11556");
            Tree.Connect("own11545", "own11551");
            Tree.Connect("own11545", "own11557");
            Tree.Connect("own11546", "own11552");
            Tree.Connect("own11546", "own11558");
            Tree.Connect("own11547", "own11553");
            Tree.Connect("own11547", "own11559");
            // Six ids step by 6; the first four targets, own11566 to own11569, step on to
            // own11572–own11575, while own11570 and own11571 take no further link here.
            Tree.Connect("own11560", "own11566");
            Tree.Connect("own11561", "own11567");
            Tree.Connect("own11562", "own11568");
            Tree.Connect("own11563", "own11569");
            Tree.Connect("own11564", "own11570");
            Tree.Connect("own11565", "own11571");
            Tree.Connect("own11566", "own11572");
            Tree.Connect("own11567", "own11573");
            Tree.Connect("own11568", "own11574");
            Tree.Connect("own11569", "own11575");
        }
    }
}
