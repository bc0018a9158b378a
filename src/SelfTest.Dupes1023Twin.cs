/*
 * Runs a coroutine self-test that plays out five in-game cases one after another: salvage returns
 * from crafting recipes, removing a built training dummy, placing a packed portal crate, monolith
 * loot under a loot filter, and combat detection near an enemy. Each case logs through Check,
 * which adds every failure to one shared counter that the closing line reports. Cases whose prefab
 * or patch type cannot be found log a skip line instead. Temporary changes to global state, such
 * as an inserted recipe or a changed filter group, are undone in finally blocks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using PassiveTree.Loot;
using PassiveTree.RunicCraft;
using Splatform;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Failure counter shared by every Check call in one run.
        /// </summary>
        sealed class Ag
        {
            public int bad;
        }

        /// <summary>
        /// Writes one indented result line; a failed check gets a FAIL marker and adds one to the
        /// counter.
        /// </summary>
        static void Check(bool ok, string s, ref Ag a) { if (!ok) a.bad++; Line("  " + s + (ok ? "" : "  ! FAIL")); }

        /// <summary>
        /// The W waits between steps give spawned objects, damage and drops time to settle before
        /// they are counted.
        /// </summary>
        internal static IEnumerator Dupes1023(Player p)
        {
            // Paired with ErrStop at the end, whose result is printed on the last line.
            ErrStart();
            var ag = new Ag();
            ag.bad = 0;
            ObjectDB db = ObjectDB.instance;
            ZNetScene scene = ZNetScene.instance;

            {
                int selfReturns = 0;
                int checkedRecipes = 0;
                string firstSelf = null;
                foreach (Recipe recipe in db.m_recipes)
                {
                    // Recipes without an item or a resource list cannot be salvaged, so they are
                    // skipped and not counted.
                    if (recipe?.m_item == null || recipe.m_resources == null)
                        continue;
                    // A clone is used so that setting quality 1 and stack 1 does not touch the
                    // prefab's own item data.
                    ItemDrop.ItemData item = recipe.m_item.m_itemData.Clone();
                    item.m_dropPrefab = recipe.m_item.gameObject;
                    item.m_quality = 1;
                    item.m_stack = 1;
                    checkedRecipes++;
                    foreach (var (drop, amount, _) in CraftSalvage.ReturnsForTest(item))
                    {
                        // Matching is by shared name, so a return with the same name counts as a
                        // self-return even if it comes from another prefab; firstSelf keeps only
                        // the first offending recipe for the log.
                        if (drop != null && drop.m_itemData.m_shared.m_name == item.m_shared.m_name && amount > 0)
                        {
                            selfReturns++;
                            firstSelf = firstSelf ?? recipe.m_item.name;
                        }
                    }
                }
                Check(selfReturns == 0, string.Format("t1562 salvage over {0} recipes: {1} return the item itself{2} (expected 0)", checkedRecipes, selfReturns, firstSelf != null ? " (" + firstSelf + ")" : ""), ref ag);

                ItemDrop greaves = db.GetItemPrefab("ArmorPaddedGreaves")?.GetComponent<ItemDrop>();
                ItemDrop thread = db.GetItemPrefab("LinenThread")?.GetComponent<ItemDrop>();
                if (greaves == null || thread == null)
                {
                    Line("  t1562 foreign recipe: SKIP, no padded greaves");
                }
                else
                {
                    // Builds a recipe that takes the greaves themselves plus two thread, and
                    // inserts it at index 0 so that a search from the start of the list meets it
                    // before the real greaves recipe.
                    Recipe variant = ScriptableObject.CreateInstance<Recipe>();
                    variant.name = "PT_Test_GreavesVariant";
                    variant.m_item = greaves;
                    variant.m_amount = 1;
                    variant.m_enabled = true;
                    variant.m_resources = new[]
                    {
                        new Piece.Requirement { m_resItem = greaves, m_amount = 1 },
                        new Piece.Requirement { m_resItem = thread, m_amount = 2 }
                    };
                    db.m_recipes.Insert(0, variant);
                    // The finally block removes and destroys the temporary recipe even if a step
                    // throws, leaving the global recipe list as it was.
                    try
                    {
                        ItemDrop.ItemData copy = greaves.m_itemData.Clone();
                        copy.m_dropPrefab = greaves.gameObject;
                        copy.m_quality = 1;
                        copy.m_stack = 1;
                        Recipe used = CraftSalvage.SalvageRecipeForTest(copy);
                        var returns = CraftSalvage.ReturnsForTest(copy);
                        // Unlike the scan above, this compares prefab references rather than
                        // names.
                        bool selfBack = returns.Any(b => b.Item1 == greaves);
                        Check(used != null && used != variant && !selfBack,
                            "t1562 padded greaves with a self-recipe first: salvage by " + (used != null ? used.name : AgNone)
                            + ", returns " + string.Join(AgComma, returns.Select(b => b.Item1.name + " x" + b.Item2))
                            + " (expected the real recipe, no greaves)", ref ag);
                    }
                    finally
                    {
                        db.m_recipes.Remove(variant);
                        UnityEngine.Object.Destroy(variant);
                    }
                }
            }

            GameObject dummyPrefab = scene.GetPrefab("piece_TrainingDummy");
            if (dummyPrefab == null)
            {
                Line("  t1529: SKIP, no piece_TrainingDummy");
            }
            else
            {
                // The dummy is removed twice: once untouched, and once after a 50 blunt hit from
                // the player.
                foreach (bool hitFirst in new[] { false, true })
                {
                    Vector3 at = p.transform.position + p.transform.forward * 4f;
                    // Clearing old drops in a 4 m radius means the count difference taken later
                    // reflects only this removal.
                    ClearDropsNear(at, 4f);
                    yield return W(0.3f);

                    GameObject dummy = UnityEngine.Object.Instantiate(dummyPrefab, at, Quaternion.identity);
                    // Makes the local player the creator, so the piece counts as player-built.
                    dummy.GetComponent<Piece>()?.SetCreator(p.GetPlayerID(), ((IUser)PlatformManager.DistributionPlatform.LocalUser).PlatformUserID);
                    yield return W(0.6f);

                    Character body = dummy.GetComponentInChildren<Character>();
                    if (body == null)
                    {
                        Line("  t1529: SKIP, the dummy is not a creature");
                        // Leaving the loop here also skips the second pass.
                        break;
                    }
                    if (hitFirst)
                    {
                        var hit = new HitData();
                        hit.m_damage.m_blunt = 50f;
                        hit.SetAttacker(p);
                        hit.m_point = body.GetCenterPoint();
                        body.Damage(hit);
                        yield return W(0.4f);
                    }

                    int before = DropsNear(at, 4f);
                    // 1e10 damage is enough to destroy the dummy outright; drops are counted again
                    // after 1.5 s.
                    body.Damage(new HitData(1e10f));
                    yield return W(1.5f);

                    // Unity's null comparison is true for destroyed objects, so gone means the
                    // dummy or its creature part was destroyed.
                    bool gone = dummy == null || body == null;
                    int dropped = DropsNear(at, 4f) - before;
                    // Relational operators bind before equality, which binds before &, so this
                    // reads as (gone == (dropped > 0)) & gone. It holds only when the dummy is
                    // gone and something dropped: gone with 3 drops passes, gone with 0 fails, and
                    // not gone always fails.
                    Check(gone == dropped > 0 & gone, string.Format("t1529 dummy removed by the hammer{0}: gone {1}, dropped {2} (expected gone, materials back)", hitFirst ? " after a hit" : "", gone, dropped), ref ag);
                    // A surviving dummy is claimed and destroyed over the network so the next pass
                    // starts clean.
                    if (!gone && dummy != null)
                    {
                        dummy.GetComponent<ZNetView>()?.ClaimOwnership();
                        ZNetScene.instance.Destroy(dummy);
                    }
                    ClearDropsNear(at, 4f);
                }
            }

            GameObject portalPrefab = scene.GetPrefab("portal_wood");
            // The nested patch type is looked up by reflection; its Prefix and Postfix are later
            // invoked directly to simulate one placement.
            Type tryPlace = AccessTools.Inner(typeof(ShipCrate), "TryPlace");
            if (portalPrefab == null || tryPlace == null)
            {
                Line("  t1530: SKIP, no portal_wood or patch");
            }
            else
            {
                // The same reset runs again at the end, so this case and the whole run finish from
                // a cleared state.
                Clear(p);
                Rows(Array.Empty<Mod>());
                yield return W(0.3f);

                Vector3 spot = p.transform.position + p.transform.forward * 5f;
                GameObject portal = UnityEngine.Object.Instantiate(portalPrefab, spot, Quaternion.identity);
                Piece piece = portal.GetComponent<Piece>();
                piece.SetCreator(p.GetPlayerID(), ((IUser)PlatformManager.DistributionPlatform.LocalUser).PlatformUserID);
                yield return W(0.6f);

                bool packed = ShipCrate.PackPortalForTest(p, piece);
                yield return W(0.5f);

                // The crate is found by prefab name prefix and equipped, which is what makes it
                // count as held before placing.
                ItemDrop.ItemData crate = p.GetInventory().GetAllItems().FirstOrDefault(i => i?.m_dropPrefab != null && i.m_dropPrefab.name.StartsWith("PT_PackedPortal_"));
                if (crate != null)
                {
                    p.EquipItem(crate, true);
                    yield return W(0.3f);
                }

                bool heldBefore = ShipCrate.HeldForTest(p);
                // Prefix gets the player and the portal piece, and Postfix gets true as if
                // placement succeeded. Nulling the static placing field afterwards keeps placement
                // state from carrying over into later code.
                AccessTools.Method(tryPlace, "Prefix").Invoke(null, new object[] { p, portalPrefab.GetComponent<Piece>() });
                AccessTools.Method(tryPlace, "Postfix").Invoke(null, new object[] { p, true });
                AccessTools.Field(typeof(ShipCrate), "placing").SetValue(null, null);
                yield return W(0.3f);

                bool inBag = crate != null && p.GetInventory().ContainsItem(crate);
                bool held = ShipCrate.HeldForTest(p);
                bool inHand = p.GetRightItem() == crate && crate != null;
                bool placing = ShipCrate.Placing(p);
                // Passing requires the crate to have been used up: gone from the bag and the hand,
                // no longer counted as held, and no free placement pending.
                Check(packed && crate != null && heldBefore && !inBag && !held && !inHand && !placing,
                    string.Format("t1530 portal crate: packed {0}, held before {1}; after placing - in the bag {2}, in hand {3}, counts as held {4}, next placement free {5} (expected True, True; False, False, False, False)", packed, heldBefore, inBag, inHand, held, placing), ref ag);
            }

            // The no-drop flag and Resin's group are saved here and restored in the finally block.
            bool noDropWas = LootFilter.NoDrop;
            LootFilter.Group resinWas = LootFilter.OfPrefab("Resin");
            Vector3 monolithSpot = p.transform.position + p.transform.forward * 6f + Vector3.up * 0.2f;
            ClearDropsNear(monolithSpot, 8f);
            yield return W(0.3f);

            try
            {
                // With Resin ignored, resin should still drop while no-drop is off and vanish
                // while it is on; flint is unaffected and must drop both times.
                LootFilter.Set("Resin", LootFilter.Group.Ignore);
                foreach (bool noDrop in new[] { false, true })
                {
                    LootFilter.NoDrop = noDrop;
                    // Records the instance IDs of every item drop before the eruption, so only
                    // drops created by it are counted.
                    var existing = new HashSet<int>();
                    foreach (ItemDrop drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                    {
                        if (drop != null)
                            existing.Add(drop.GetInstanceID());
                    }
                    MonolithGuards.EruptForTest(monolithSpot, new List<KeyValuePair<string, int>>
                    {
                        new KeyValuePair<string, int>("Resin", 20),
                        new KeyValuePair<string, int>("Flint", 5)
                    });
                    yield return W(4f);

                    int resin = 0;
                    int flint = 0;
                    foreach (ItemDrop drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                    {
                        if (drop == null || existing.Contains(drop.GetInstanceID()))
                            continue;
                        // Spawned objects carry the prefab name plus a clone suffix, so a prefix
                        // match catches them.
                        if (drop.name.StartsWith("Resin"))
                            resin++;
                        else if (drop.name.StartsWith("Flint"))
                            flint++;
                    }
                    Check(noDrop ? resin == 0 && flint > 0 : resin > 0 && flint > 0,
                        string.Format("t1532 monolith loot, Resin ignored, «disable drop» {0}: new resin heaps {1}, flint heaps {2} (expected {3}, >0)", noDrop ? "on" : "off", resin, flint, noDrop ? "0" : ">0"), ref ag);
                    ClearDropsNear(monolithSpot, 10f);
                    yield return W(0.3f);
                }
            }
            finally
            {
                // Restores the filter even if the coroutine is stopped or throws partway through.
                LootFilter.Set("Resin", resinWas);
                LootFilter.NoDrop = noDropWas;
                ClearDropsNear(monolithSpot, 10f);
            }

            // Checked first with no enemy spawned, then again with a greyling placed 6 m ahead.
            Check(!Spores.InCombat(p), string.Format("t1563 alone in the arena: in combat {0} (expected False - mining and chopping sow nothing)", Spores.InCombat(p)), ref ag);
            GameObject greylingPrefab = scene.GetPrefab("Greyling");
            if (greylingPrefab != null)
            {
                GameObject greyling = UnityEngine.Object.Instantiate(greylingPrefab, p.transform.position + p.transform.forward * 6f, Quaternion.identity);
                yield return W(0.8f);

                bool inCombat = Spores.InCombat(p);
                Check(inCombat, string.Format("t1563 a greyling 6 m away: in combat {0} (expected True)", inCombat), ref ag);
                Character greylingBody = greyling != null ? greyling.GetComponent<Character>() : null;
                if (greylingBody != null)
                {
                    // Ownership is claimed before the networked destroy. A greyling without a
                    // Character component is left in place.
                    greylingBody.m_nview.ClaimOwnership();
                    ZNetScene.instance.Destroy(greyling);
                }
            }

            Clear(p);
            Rows(Array.Empty<Mod>());
            // Reports OK when no check failed, otherwise the number of failures.
            Line("  dupes1023: " + (ag.bad == 0 ? "OK" : ag.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
