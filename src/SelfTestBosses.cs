/*
 * Two altar steps. AltarOnly1108Step clears the player's subclass choice and one tree's saved
 * state. It then walks ClassTrees through refusal without a class, choosing a class, a budget
 * capped by the points granted, and spending once an altar grant is applied, with TestFree off
 * until its finally. AltarPrice1143 finds a boss trophy the local biome's altar accepts and spawns
 * a PT_PowerAltar ahead of the player. It makes four offerings, checking that prices step 1, 2, 3
 * and that the fourth round changes nothing, then resets the biome.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {

        // The second tree spends points the altars give, and only those: without a
        // chosen class nothing is spent, and an altar pair spends in the tree
        static IEnumerator AltarOnly1108Step(Player p)
        {
            ErrStart();
            acBad = 0;
            // TestFree is false for the checks and set back to true in the finally, even if a
            // check throws.
            ClassTrees.TestFree = false;
            try
            {
                // a tree whose subclass class is usable: with class choices in place
                // the only-altar budget reads the chosen class's subclass, so a
                // tree is only spendable when that class has one
                var def = ClassTrees.All.First(x => Subclasses.Usable(Subclasses.Find(x.Key)));
                // cls is the first node that is not a start node but borders one, the node taken
                // right after the start.
                var cls = def.Nodes.First(n => !n.Start && def.Neighbours(n).Any(o => o.Start));
                // Both keys are removed from the player's custom data, so the checks begin with no
                // class chosen and nothing taken in this tree.
                p.m_customData.Remove("pt.sub.active");
                p.m_customData.Remove(ClassTrees.SaveKey(def.Key));

                // With no class chosen, Check must report NotChosen, Toggle must refuse, and
                // Chosen must be null.
                Ac(ClassTrees.Check(p, def, cls) == ClassTrees.Can.NotChosen && !ClassTrees.Toggle(def, cls) && ClassTrees.Chosen(p) == null,
                    string.Format("no altar: refused ({0}), no class given", ClassTrees.Check(p, def, cls)));

                Ac(ClassTrees.Choose(p, def.Key) && ClassTrees.Chosen(p) == def.Key, "the altar's call gives the class");
                int got = Encounters.Halls.HallsPoints.Granted(p);
                Line(string.Format("  budget {0} with {1} points, tree {2}", ClassTrees.Budget(p, def), got, def.Points));
                // The budget must be the smaller of the tree's points and the granted points; a
                // 20-point tree with 4 granted gives 4.
                Ac(ClassTrees.Budget(p, def) == Mathf.Min(def.Points, got),
                    "the budget is what the altars gave");
                // NoPointsLeft is expected only while nothing has been granted; otherwise this
                // check is skipped.
                if (got == 0) Ac(ClassTrees.Check(p, def, cls) == ClassTrees.Can.NoPointsLeft, "no pair yet: nothing to spend");
                // One altar grant must bring the total to at least 2, after which the node must
                // toggle and read as taken.
                Encounters.Halls.HallsPoints.Apply(p, "altaronly", 1);
                int more = Encounters.Halls.HallsPoints.Granted(p);
                Ac(more >= 2 && ClassTrees.Toggle(def, cls) && ClassTrees.Taken(p, cls),
                    string.Format("a pair from an altar spends in the tree: points {0}", more));
            }
            finally { ClassTrees.TestFree = true; }
            // The checks run at once; this single yield gives the coroutine its one step.
            yield return null;
            Line("  altaronly: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        // The price steps per offering and the factor with it, and the hover names
        // what is being priced
        static IEnumerator AltarPrice1143(Player p)
        {
            ErrStart();
            int bad = 0;
            Vector3 fwd = p.transform.forward;
            // The look direction is flattened so the altar spot is a level 2.5 units ahead and not
            // up or down a slope.
            fwd.y = 0f;
            fwd.Normalize();
            Vector3 at = p.transform.position + fwd * 2.5f;
            // The stage comes from the biome at the altar's spot, and every price and offering
            // below is for that stage.
            var stage = EnemyDifficulty.FromBiome(WorldGenerator.instance.GetBiome(at.x, at.z));
            string biome = MonsterPower.BiomeName(stage);
            // Earlier offerings would shift the expected prices, so the stage is reset first and
            // given 2 seconds.
            if (MonsterPower.Offerings(stage) > 0)
            {
                MonsterPower.RequestReset(stage);
                yield return new WaitForSeconds(2f);
            }

            string trophy = null;
            // The first boss trophy in this list that the stage accepts is used.
            foreach (var t in new[] { "TrophyEikthyr", "TrophyTheElder", "TrophyBonemass",
                "TrophyDragonQueen", "TrophyGoblinKing", "TrophySeekerQueen", "TrophyFader" })
            {
                var td = ObjectDB.instance.GetItemPrefab(t)?.GetComponent<ItemDrop>();
                // Accepts is asked about a fresh ItemData built from the prefab's shared data, so
                // the search needs nothing in the inventory.
                if (td != null && MonsterPower.Accepts(
                    new ItemDrop.ItemData { m_shared = td.m_itemData.m_shared, m_dropPrefab = td.gameObject }, stage))
                {
                    trophy = t;
                    break;
                }
            }
            if (trophy == null)
            {
                Line("  ! t1143: no boss trophy for " + stage);
                yield break;
            }
            // and nothing else in the bag reads as a trophy
            foreach (var stray in p.GetInventory().GetAllItems().Where(i => MonsterPower.Accepts(i, stage)).ToList())
                p.GetInventory().RemoveItem(stray);
            // Six trophies pay exactly the first three prices, 1 + 2 + 3, and leave none for the
            // fourth round.
            for (int i = 0; i < 6; i++) Give(p, trophy);

            var prefab = ZNetScene.instance.GetPrefab("PT_PowerAltar");
            var go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.LookRotation(-fwd));
            // The player is turned to face the altar so the crosshair hover check below can find
            // it.
            p.transform.rotation = Quaternion.LookRotation(fwd);
            p.SetLookDir(fwd);
            yield return new WaitForSeconds(1.5f);
            var altar = go.GetComponentInChildren<PowerAltar.Altar>();
            if (altar == null)
            {
                Line("  ! t1143: altar not spawned");
                ZNetScene.instance.Destroy(go);
                yield break;
            }

            string hover = altar.GetHoverText();
            // Only the fixed text before the first '{' of the localized hover line is searched,
            // because the biome name fills the placeholder.
            bool names = hover.Contains(biome)
                && hover.Contains(Localization.instance.Localize(L.Id("power.hover-biome", "Empowers the biome it stands in: {0}")).Split('{')[0].Trim());
            if (!names) bad++;
            Line(string.Format("  t1143 hover names the biome '{0}' ({1}): {2}; hovered by crosshair {3} (expected True, True)",
                biome, stage, names, p.GetHoverObject() != null && p.GetHoverObject().GetComponentInParent<PowerAltar.Altar>() == altar));
            Line("  t1143 hover: " + hover.Replace("\n", " | "));
            yield return Shot("t1143-hover", 0.5f);

            // Round r must see price r before offering. Rounds 1 to 3 take r trophies and add one
            // offering; round 4 finds the bag empty and must change nothing.
            for (int round = 1; round <= 4; round++)
            {
                int priceBefore = MonsterPower.Price(stage);
                int have = MonsterPower.CountTrophies(p.GetInventory(), stage);
                int off0 = MonsterPower.Offerings(stage);
                float f0 = MonsterPower.Factor(stage);
                // walks the bag as the altar does
                var held = MonsterPower.FindTrophy(p.GetInventory(), stage);
                if (held == null) Line(string.Format("  t1143 round {0}: no trophy left (carry {1})", round, have));
                bool accepted = held != null && altar.UseItem(p, held);
                yield return new WaitForSeconds(1.5f);
                // taken is the trophy count before the offering minus the count 1.5 s later.
                int taken = have - MonsterPower.CountTrophies(p.GetInventory(), stage);
                int off1 = MonsterPower.Offerings(stage);
                bool bite = round <= 3;
                bool ok = priceBefore == round && taken == (bite ? round : 0) && off1 - off0 == (bite ? 1 : 0);
                if (!ok) bad++;
                Line(string.Format("  t1143 offering {0}: price {1} (expected {2}), carried {3} -> {4} (taken {5}, expected {6}), offerings {7} -> {8}, ",
                    round, priceBefore, round, have, have - taken, taken, bite ? round : 0, off0, off1)
                    + string.Format("power +{0}% -> +{1}%, next price {2}{3}",
                        Mathf.RoundToInt((f0 - 1f) * 100f), Mathf.RoundToInt((MonsterPower.Factor(stage) - 1f) * 100f),
                        MonsterPower.Price(stage), ok ? "" : "  ! FAIL"));
            }
            Line("  t1143 hover after: " + altar.GetHoverText().Replace("\n", " | "));
            yield return Shot("t1143-hover-after", 0.3f);

            // the reset zeroes everything and the next price starts over
            MonsterPower.RequestReset(stage);
            // The reset result is only logged against 0 offerings and price 1, never counted in
            // bad.
            yield return new WaitForSeconds(1.5f);
            Line(string.Format("  t1143 reset: offerings {0}, price {1} (expected 0, 1)",
                MonsterPower.Offerings(stage), MonsterPower.Price(stage)));

            ZNetScene.instance.Destroy(go);
            Line(bad == 0 ? "  t1143 altar price: OK" : string.Format("  t1143 altar price: {0} problem(s)", bad));
            Line("  errors: " + ErrStop());
        }
    }
}
