/*
 * Runs five regression checks inside one coroutine, each logged through Check and tallied in sb,
 * with ErrStart and ErrStop bracketing the whole run. The checks run in order: salvage over every
 * recipe, a training dummy killed twice, a portal packed and placed, a monolith eruption with
 * Resin ignored, and combat detection. Each check that spawns objects or changes shared state also
 * cleans them up: the temporary recipe, dropped items, the dummy, the greyling and the loot-filter
 * settings. Missing prefabs or patch types produce a SKIP line instead of a failure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Splatform;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // t1562: salvage never returns the crafted item as an ingredient.
        // t1529: a training dummy removed by the hammer drops its materials.
        // t1530: a packed portal crate leaves the bag and the hand once placed.
        // t1532: ignored Resin stays on the ground only when drops are not disabled.
        // t1563: combat starts with a greyling nearby, not from mining or chopping.
        private static IEnumerator Dupes1023Step(Player p)
        {
            // ErrStart is paired with the ErrStop call at the very end, whose result is printed as
            // the error line of the summary.
            SelfTest.ErrStart();
            // Every Check receives sb by reference, and the closing summary reports OK only while
            // sb.bad is still zero.
            Tally sb = default;
            sb.bad = 0;
            ObjectDB db = ObjectDB.instance;
            ZNetScene scene = ZNetScene.instance;

            {
                int selfReturns = 0;
                int recipes = 0;
                string firstSelf = null;
                foreach (Recipe recipe in db.m_recipes)
                {
                    // Recipes with no item or no resources are skipped and are not counted in
                    // recipes.
                    if (recipe?.m_item == null || recipe.m_resources == null) continue;
                    // Quality and stack are set on the result of Clone, not on the prefab's own
                    // m_itemData, giving a single quality-1 item as crafted.
                    ItemDrop.ItemData item = recipe.m_item.m_itemData.Clone();
                    item.m_dropPrefab = recipe.m_item.gameObject;
                    item.m_quality = 1;
                    item.m_stack = 1;
                    recipes++;
                    foreach (var (drop, amount, _) in CraftSalvage.ReturnsForTest(item))
                    {
                        // The match is by shared m_name rather than by prefab reference, so
                        // another prefab with the same name also counts, and only positive amounts
                        // count.
                        if (drop != null && drop.m_itemData.m_shared.m_name == item.m_shared.m_name && amount > 0)
                        {
                            selfReturns++;
                            // Only the first offending recipe is kept, to name it in the message.
                            firstSelf = firstSelf ?? recipe.m_item.name;
                        }
                    }
                }
                // With 300 usable recipes and none returning themselves, the line reads "salvage
                // over 300 recipes: 0 return the item itself (expected 0)".
                SelfTest.Check(selfReturns == 0, string.Format("t1562 salvage over {0} recipes: {1} return the item itself{2} (expected 0)", recipes, selfReturns, firstSelf != null ? " (" + firstSelf + ")" : ""), ref sb);

                ItemDrop greaves = db.GetItemPrefab("ArmorPaddedGreaves")?.GetComponent<ItemDrop>();
                ItemDrop thread = db.GetItemPrefab("LinenThread")?.GetComponent<ItemDrop>();
                // Both prefabs are needed to build the variant recipe; either lookup yields null
                // when the prefab or its ItemDrop is absent.
                if (greaves == null || thread == null)
                {
                    SelfTest.Line("  t1562 foreign recipe: SKIP, no padded greaves");
                }
                else
                {
                    // Builds a recipe for the greaves that lists the greaves themselves as an
                    // ingredient.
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
                    // The variant is inserted at index 0 so that it is the first entry in
                    // m_recipes; salvage must still choose a different recipe.
                    db.m_recipes.Insert(0, variant);
                    // The finally block removes and destroys the temporary recipe even if the
                    // check throws, so it never stays in the database.
                    try
                    {
                        ItemDrop.ItemData worn = greaves.m_itemData.Clone();
                        worn.m_dropPrefab = greaves.gameObject;
                        worn.m_quality = 1;
                        worn.m_stack = 1;
                        Recipe used = CraftSalvage.SalvageRecipeForTest(worn);
                        List<(ItemDrop, int, int)> returns = CraftSalvage.ReturnsForTest(worn);
                        // Unlike the name match above, this compares the ItemDrop reference
                        // itself.
                        bool returnsGreaves = returns.Any(b => b.Item1 == greaves);
                        SelfTest.Check(used != null && used != variant && !returnsGreaves, "t1562 padded greaves with a self-recipe first: salvage by " + (used != null ? used.name : AgNone) + ", returns " + string.Join(AgComma, returns.Select(b => b.Item1.name + " x" + b.Item2.ToString())) + " (expected the real recipe, no greaves)", ref sb);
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
                SelfTest.Line("  t1529: SKIP, no piece_TrainingDummy");
            }
            else
            {
                // The first pass removes an untouched dummy, and the second removes one after a
                // 50-point blunt hit from the player; both must refund materials.
                foreach (bool hitFirst in new[] { false, true })
                {
                    Vector3 at = p.transform.position + p.transform.forward * 4f;
                    // Drops within 4 m are cleared first so that the before-and-after counts only
                    // see this pass.
                    SelfTest.ClearDropsNear(at, 4f);
                    yield return SelfTest.W(ArenaBumpsMax);
                    GameObject dummy = UnityEngine.Object.Instantiate(dummyPrefab, at, Quaternion.identity);
                    // The player is set as creator, using the player ID and the local platform
                    // user ID.
                    dummy.GetComponent<Piece>()?.SetCreator(p.GetPlayerID(), ((IUser)PlatformManager.DistributionPlatform.LocalUser).PlatformUserID);
                    yield return SelfTest.W(0.6f);
                    Character creature = dummy.GetComponentInChildren<Character>();
                    if (creature == null)
                    {
                        SelfTest.Line("  t1529: SKIP, the dummy is not a creature");
                        dummy.GetComponent<ZNetView>()?.ClaimOwnership();
                        ZNetScene.instance.Destroy(dummy);
                        // Leaving the loop skips both passes, since the second pass would meet the
                        // same prefab.
                        break;
                    }
                    if (hitFirst)
                    {
                        HitData hit = new HitData();
                        hit.m_damage.m_blunt = 50f;
                        hit.SetAttacker(p);
                        hit.m_point = creature.GetCenterPoint();
                        creature.Damage(hit);
                        yield return SelfTest.W(0.4f);
                    }
                    // Drops are counted just before the kill; dropped is the difference after the
                    // wait, so a dummy that dies with no refund gives 0.
                    int dropsBefore = SelfTest.DropsNear(at, 4f);
                    // One damage call with a value of 1e10 removes the dummy in a single hit.
                    creature.Damage(new HitData(1e+10f));
                    yield return SelfTest.W(1.5f);
                    // Unity's overloaded equality treats a destroyed object as null, so gone
                    // becomes true once the dummy or its Character is destroyed.
                    bool gone = dummy == null || creature == null;
                    int dropped = SelfTest.DropsNear(at, 4f) - dropsBefore;
                    SelfTest.Check(gone && dropped > 0, string.Format("t1529 dummy removed by the hammer{0}: gone {1}, dropped {2} (expected gone, materials back)", hitFirst ? " after a hit" : "", gone, dropped), ref sb);
                    // A dummy that survived is claimed and then destroyed through ZNetScene so
                    // that it does not linger into the next pass.
                    if (!gone && dummy != null)
                    {
                        dummy.GetComponent<ZNetView>()?.ClaimOwnership();
                        ZNetScene.instance.Destroy(dummy);
                    }
                    SelfTest.ClearDropsNear(at, 4f);
                }
            }

            GameObject portalPrefab = scene.GetPrefab("portal_wood");
            // TryPlace is looked up as a nested type of ShipCrate; its static Prefix and Postfix
            // are called by reflection below, and the test skips when it is absent.
            Type tryPlace = AccessTools.Inner(typeof(ShipCrate), "TryPlace");
            if (portalPrefab == null || tryPlace == null)
            {
                SelfTest.Line("  t1530: SKIP, no portal_wood or patch");
            }
            else
            {
                SelfTest.Clear(p);
                SelfTest.Rows(Array.Empty<Mod>());
                yield return SelfTest.W(ArenaBumpsMax);
                Vector3 portalAt = p.transform.position + p.transform.forward * 5f;
                GameObject portal = UnityEngine.Object.Instantiate(portalPrefab, portalAt, Quaternion.identity);
                Piece portalPiece = portal.GetComponent<Piece>();
                // The player is recorded as the portal's creator before PackPortalForTest packs
                // it.
                portalPiece.SetCreator(p.GetPlayerID(), ((IUser)PlatformManager.DistributionPlatform.LocalUser).PlatformUserID);
                yield return SelfTest.W(0.6f);
                bool packed = ShipCrate.PackPortalForTest(p, portalPiece);
                yield return SelfTest.W(0.5f);
                // The packed crate is found by its drop prefab's name prefix, not by reference.
                ItemDrop.ItemData crate = p.GetInventory().GetAllItems().FirstOrDefault(i => i?.m_dropPrefab != null && i.m_dropPrefab.name.StartsWith("PT_PackedPortal_"));
                if (crate != null)
                {
                    // Equipping the crate makes it the held item, so heldBefore is expected to be
                    // true.
                    p.EquipItem(crate, true);
                    yield return SelfTest.W(ArenaBumpsMax);
                }
                bool heldBefore = ShipCrate.HeldForTest(p);
                // Prefix receives the player and the portal prefab's Piece, then Postfix receives
                // the player and true, in the order a hooked call would run them.
                AccessTools.Method(tryPlace, "Prefix").Invoke(null, new object[] { p, portalPrefab.GetComponent<Piece>() });
                AccessTools.Method(tryPlace, "Postfix").Invoke(null, new object[] { p, true });
                // The static field placing is set to null after the pair.
                AccessTools.Field(typeof(ShipCrate), "placing").SetValue(null, null);
                yield return SelfTest.W(ArenaBumpsMax);
                bool inBag = crate != null && p.GetInventory().ContainsItem(crate);
                bool held = ShipCrate.HeldForTest(p);
                bool inHand = p.GetRightItem() == crate && crate != null;
                bool placing = ShipCrate.Placing(p);
                SelfTest.Check(packed && crate != null && heldBefore && !inBag && !held && !inHand && !placing, string.Format("t1530 portal crate: packed {0}, held before {1}; after placing - in the bag {2}, in hand {3}, counts as held {4}, next placement free {5} (expected True, True; False, False, False, False)", packed, heldBefore, inBag, inHand, held, placing), ref sb);
            }

            // The current NoDrop flag and Resin group are saved here and restored in the finally
            // block.
            bool noDropBefore = LootFilter.NoDrop;
            LootFilter.Group resinBefore = LootFilter.OfPrefab("Resin");
            Vector3 eruptAt = p.transform.position + p.transform.forward * 6f + Vector3.up * 0.2f;
            SelfTest.ClearDropsNear(eruptAt, 8f);
            yield return SelfTest.W(ArenaBumpsMax);
            try
            {
                LootFilter.Set("Resin", LootFilter.Group.Ignore);
                // Each pass sets NoDrop before erupting: false expects new Resin heaps, true
                // expects none.
                foreach (bool noDrop in new[] { false, true })
                {
                    LootFilter.NoDrop = noDrop;
                    // Instance IDs of every ItemDrop already present are recorded so that only
                    // drops from this eruption are counted.
                    HashSet<int> seen = new HashSet<int>();
                    foreach (ItemDrop drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                    {
                        if (drop != null) seen.Add(drop.GetInstanceID());
                    }
                    // Flint is a control: it must appear in both passes, showing the eruption ran
                    // even when Resin is absent.
                    MonolithGuards.EruptForTest(eruptAt, new List<KeyValuePair<string, int>>
                    {
                        new KeyValuePair<string, int>("Resin", 20),
                        new KeyValuePair<string, int>("Flint", 5)
                    });
                    yield return SelfTest.W(4f);
                    int resinHeaps = 0;
                    int flintHeaps = 0;
                    foreach (ItemDrop drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                    {
                        if (drop == null || seen.Contains(drop.GetInstanceID())) continue;
                        // Spawned copies keep the prefab name as a prefix, so StartsWith matches
                        // names like "Resin(Clone)".
                        if (drop.name.StartsWith("Resin")) resinHeaps++;
                        else if (drop.name.StartsWith("Flint")) flintHeaps++;
                    }
                    SelfTest.Check(noDrop ? resinHeaps == 0 && flintHeaps > 0 : resinHeaps > 0 && flintHeaps > 0, string.Format("t1532 monolith loot, Resin ignored, «disable drop» {0}: new resin heaps {1}, flint heaps {2} (expected {3}, >0)", noDrop ? "on" : "off", resinHeaps, flintHeaps, noDrop ? "0" : ">0"), ref sb);
                    // Clearing uses 10 m, wider than the 8 m pre-clear, to pick up heaps scattered
                    // by the eruption.
                    SelfTest.ClearDropsNear(eruptAt, 10f);
                    yield return SelfTest.W(ArenaBumpsMax);
                }
            }
            finally
            {
                LootFilter.Set("Resin", resinBefore);
                LootFilter.NoDrop = noDropBefore;
                SelfTest.ClearDropsNear(eruptAt, 10f);
            }

            // The first check runs with no creature spawned and expects no combat.
            SelfTest.Check(!Spores.InCombat(p), string.Format("t1563 alone in the arena: in combat {0} (expected False - mining and chopping sow nothing)", Spores.InCombat(p)), ref sb);
            GameObject greylingPrefab = scene.GetPrefab("Greyling");
            if (greylingPrefab != null)
            {
                // The greyling spawns 6 m ahead, and after a 0.8 wait InCombat must report true.
                GameObject greyling = UnityEngine.Object.Instantiate(greylingPrefab, p.transform.position + p.transform.forward * 6f, Quaternion.identity);
                yield return SelfTest.W(0.8f);
                bool inCombat = Spores.InCombat(p);
                SelfTest.Check(inCombat, string.Format("t1563 a greyling 6 m away: in combat {0} (expected True)", inCombat), ref sb);
                Character greylingChar = greyling != null ? greyling.GetComponent<Character>() : null;
                if (greylingChar != null)
                {
                    // Ownership is claimed through the Character's m_nview before the networked
                    // destroy.
                    greylingChar.m_nview.ClaimOwnership();
                    ZNetScene.instance.Destroy(greyling);
                }
            }

            SelfTest.Clear(p);
            SelfTest.Rows(Array.Empty<Mod>());
            // Prints OK, or the count of failed checks, such as "2 problem(s)".
            SelfTest.Line("  dupes1023: " + (sb.bad == 0 ? "OK" : sb.bad.ToString() + " problem(s)"));
            SelfTest.Line("  errors: " + SelfTest.ErrStop());
        }
    }
}
