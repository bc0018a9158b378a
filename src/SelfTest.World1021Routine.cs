/*
 * Runs a sequence of in-game checks as a coroutine, yielding frames or short waits so the game can
 * react before each result is read. It covers four areas in order: world keys kept in a character
 * copy, comfort nodes, seeds for wild sowing plants, and how a spawned beech takes damage. Each
 * check's condition goes through Counted, which adds failures to one shared tally, and then to Gla
 * with a message of actual and expected values. ErrStart opens the run, and the last lines print
 * the tally and ErrStop's result. Any passive nodes the routine changes are put back before it
 * moves on.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    static IEnumerator Routine(Player p)
    {
        const string Probe = "pov_dng_91234_-45678";
        const string Probe2 = "pov_rune_9123_-4567";
        ErrStart();
        int bad = 0;
        // ---- t1513: a cleared dungeon and a read rune stone are remembered in the character copy
        // and put back into the world when the world loses them
        WorldKeys.Set(Probe);
        WorldKeys.Set(Probe2);
        // One frame passes between setting the keys and reading the character copy.
        yield return null;
        HashSet<string> remembered = WorldKeys.Remembered(p);
        bool kept = remembered.Contains(Probe) && remembered.Contains(Probe2);
        WorldKeys.TestForget(Probe);
        WorldKeys.TestForget(Probe2);
        bool lost = !WorldKeys.Has(Probe) && !WorldKeys.Has(Probe2);
        // Other keys the world lacks may be restored too, so the check needs at least 2 rather
        // than exactly 2.
        int restored = WorldKeys.Restore(p);
        Gla(Counted(kept && lost && restored >= 2 && WorldKeys.Has(Probe) && WorldKeys.Has(Probe2), ref bad),
            $"t1513 cleared dungeon + read stone in the character copy {kept}, lost by the world {lost}, restored {restored}, back in the world {WorldKeys.Has(Probe)}/{WorldKeys.Has(Probe2)} (expected True, True, >=2, True/True)");
        // t1513: a full list from the host without the key drops it from the world but not from the
        // character copy
        WorldKeys.TestReceiveWithout(Probe);
        bool copy = WorldKeys.Remembered(p).Contains(Probe);
        Gla(Counted(!WorldKeys.Has(Probe) && copy, ref bad),
            $"t1513 full list from the host without the key: in the world {WorldKeys.Has(Probe)}, in the copy {copy} (expected False, True)");
        // Puts the dropped probe back in the world first; both probes are then removed, and a
        // frame passes before the copy is checked for them.
        WorldKeys.Restore(p);
        WorldKeys.Remove(Probe);
        WorldKeys.Remove(Probe2);
        yield return null;
        HashSet<string> after = WorldKeys.Remembered(p);
        Gla(Counted(!after.Contains(Probe) && !after.Contains(Probe2), ref bad),
            $"t1513 removed keys leave the copy: {!after.Contains(Probe)}/{!after.Contains(Probe2)} (expected True/True)");
        // Keys starting with either total prefix must never turn up in the character copy.
        Gla(Counted(!WorldKeys.Remembered(p).Any(l => l.StartsWith("pov_dng_total") || l.StartsWith("pov_rune_total")), ref bad),
            "t1513 world totals are not copied (expected True)");
        // ---- t1500: the comfort nodes raise the comfort read from the scene
        Progress sh = Progress.Current;
        CraftProgress crc = sh?.Craft;
        if (crc != null)
        {
            // a torch in hand; the comfort is read with no nodes, then with each node added
            ItemDrop.ItemData torch = Give(p, "Torch");
            if (torch != null) p.EquipItem(torch, true);
            yield return W(0.4f);
            // Saves the taken nodes so they can be put back at the end of the block.
            // RecomputeStats follows each change to Taken, and a frame passes before comfort is
            // read, so every reading reflects the current node set.
            List<string> saveTaken = crc.Taken.ToList();
            crc.Taken.Clear();
            sh.RecomputeStats();
            yield return null;
            // Baseline with no nodes. Each node must add exactly one: a baseline of 3 needs 4 with
            // the shelter node and 5 with both.
            int none = SE_Rested.CalculateComfortLevel(true, p.transform.position);
            crc.Taken.Add("own700");
            sh.RecomputeStats();
            yield return null;
            int shelter = SE_Rested.CalculateComfortLevel(true, p.transform.position);
            crc.Taken.Add("own336");
            sh.RecomputeStats();
            yield return null;
            int both = SE_Rested.CalculateComfortLevel(true, p.transform.position);
            StatSet st = sh.Stats;
            Gla(Counted(shelter == none + 1 && both == none + 2, ref bad),
                $"t1500 comfort in shelter with a torch in hand: no nodes {none}, + Built shelter comfort {shelter}, + Torch comfort {both}; stats: comfort +{st.Flat(Stat.ComfortFlat):0.#}, torch +{st.Get(Stat.TorchComfortFlat):0.#}, carried light {Effects.CarriedLight(p)} (expected {none}, {none + 1}, {none + 2})");
            if (torch != null) p.UnequipItem(torch, false);
            yield return W(0.3f);
            int away = SE_Rested.CalculateComfortLevel(true, p.transform.position);
            // With the torch unequipped, only the shelter node's +1 should remain, e.g. 4 for a
            // baseline of 3.
            Gla(Counted(away == none + 1, ref bad), $"t1500 torch put away: {away} (expected {none + 1} - the torch node needs a lit light)");
            crc.Taken.Clear();
            foreach (string k in saveTaken) crc.Taken.Add(k);
            sh.RecomputeStats();
        }
        else
        {
            Gla(Counted(false, ref bad), "t1500 no craft progress");
        }
        // ---- t1495: cuttings have seeds, and wild sowing is planted with seeds, not with the crop itself
        Gla(Counted(SeedOf("Lingonberry") != "-" && SeedOf("Fiddleheadfern") != "-", ref bad),
            "t1495 cuttings seeds: Lingonberry " + SeedOf("Lingonberry") + ", Fiddleheadfern " + SeedOf("Fiddleheadfern") + " (expected seeds)");
        ZNetScene scene = ZNetScene.instance;
        List<string> seedItems = new();
        List<string> cutters = new();
        // Goes through every scene prefab named PT_wild_. For each, it compares the item from the
        // first grown prefab's Pickable with the first build resource. If they match, the plant is
        // sown with its own crop, and it counts as a failure unless that crop is Flax or Barley.
        foreach (GameObject prefab in scene.m_prefabs)
        {
            if (prefab == null || !prefab.name.StartsWith("PT_wild_")) continue;
            Plant bunch = prefab.GetComponent<Plant>();
            Piece got = prefab.GetComponent<Piece>();
            GameObject bunchPrefab = bunch?.m_grownPrefabs?.FirstOrDefault()?.GetComponent<Pickable>()?.m_itemPrefab;
            ItemDrop seed = got?.m_resources?.FirstOrDefault()?.m_resItem;
            // A prefab with no grown item or no first resource is skipped, so it can neither pass
            // nor fail.
            if (bunchPrefab == null || seed == null) continue;
            seedItems.Add($"{bunchPrefab.name}:{seed.name}");
            if (seed.name == bunchPrefab.name && bunchPrefab.name != "Flax" && bunchPrefab.name != "Barley") cutters.Add(bunchPrefab.name);
        }
        // Passes only if no plant is sown with its crop and both Lingonberry and Fiddleheadfern
        // are sown with a PT_ item.
        Gla(Counted(cutters.Count == 0 && seedItems.Any(i => i.StartsWith("Lingonberry:PT_")) && seedItems.Any(i => i.StartsWith("Fiddleheadfern:PT_")), ref bad),
            $"t1495 wild sowing planted with the crop itself (not flax/barley): [{string.Join(AgComma, cutters.ToArray())}]; all: {string.Join(" ", seedItems.ToArray())} (expected none, Lingonberry and Fiddleheadfern by seed)");
        // ---- t1507: a beech is not harmed by the fireball and the staff blast; the burning sword chops it
        GameObject treePrefab = ZNetScene.instance.GetPrefab("Beech1");
        // the tree stands 6 m ahead of the player
        Vector3 spot = p.transform.position + p.transform.forward * 6f;
        // Drops the spot onto the solid ground height. If no height is found, it keeps the
        // player's height.
        if (ZoneSystem.instance.GetSolidHeight(spot, out float ground, 1000)) spot.y = ground;
        // If the prefab is missing, tree stays null and the check below fails.
        GameObject tree = treePrefab != null ? Object.Instantiate(treePrefab, spot, Quaternion.identity) : null;
        yield return W(0.5f);
        TreeBase tb = tree != null ? tree.GetComponent<TreeBase>() : null;
        if (tb == null)
        {
            Gla(Counted(false, ref bad), "t1507 no Beech1 tree to hit");
        }
        else
        {
            ZNetView nv = tb.GetComponent<ZNetView>();
            // Health is read before the first hit and after each hit, with a 0.3 s wait after
            // every hit. It passes when the first two hits leave health the same, within
            // Mathf.Approximately, and the sword hit lowers it.
            float h0 = Hurt(tb, nv);
            tb.Damage(Dmg(true, Skills.SkillType.ElementalMagic, p, tb));
            yield return W(0.3f);
            float h1 = Hurt(tb, nv);
            HitData chop = Dmg(true, Skills.SkillType.ElementalMagic, p, tb);
            tb.Damage(chop);
            yield return W(0.3f);
            float h2 = Hurt(tb, nv);
            tb.Damage(Dmg(false, Skills.SkillType.Swords, p, tb));
            yield return W(0.3f);
            float h3 = Hurt(tb, nv);
            Gla(Counted(Mathf.Approximately(h0, h1) && Mathf.Approximately(h1, h2) && h3 < h2, ref bad),
                $"t1507 beech health: fireball {h0:0.#} -> {h1:0.#}, staff blast {h1:0.#} -> {h2:0.#}, burning sword {h2:0.#} -> {h3:0.#} (expected staff unchanged, sword chops)");
            // Removes the spawned tree so it does not stay in the world.
            ZNetScene.instance.Destroy(tree);
        }
        Line($"  world1021: {(bad == 0 ? "OK" : bad + " problem(s)")}");
        Line($"  errors: {ErrStop()}");
    }

    /// <summary>
    /// Adds one to the tally when the check fails and returns ok as given, so it can wrap the
    /// condition passed straight to Gla.
    /// </summary>
    static bool Counted(bool ok, ref int bad)
    {
        if (!ok) bad++;
        return ok;
    }
}
