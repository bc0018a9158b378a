/*
 * Runs as a coroutine that performs two checks and reports each result as a line. First it finds
 * the first item prefab with a chain proc and the first with an immobilize proc. It gives each to
 * the player, drops it, picks it up again and checks that the proc value is still above zero,
 * noting whether the item holds its own shared data or the prefab's. Then it spawns twenty wood
 * drops, destroys them, forces garbage collection and uses weak references to count how many of
 * their shared data objects survive. The tally counts failed checks for the final OK/FAIL line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private struct CheckTally { public int bad; }
        static void Check(bool ok, string s, ref CheckTally a) { if (!ok) a.bad++; Line("  " + s + (ok ? "" : "  ! FAIL")); }

        private static IEnumerator Mem1023Step(Player p)
        {
            CheckTally tally = default(CheckTally);
            SelfTest.ErrStart();
            // tally.bad is set to zero explicitly, so the final verdict counts only failures from
            // this step.
            tally.bad = 0;
            ObjectDB db = ObjectDB.instance;
            string chainWeapon = null;
            string immobilizeWeapon = null;
            foreach (GameObject prefab in db.m_items)
            {
                ItemDrop prefabDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (prefabDrop == null)
                    continue;
                // Only the first prefab in database order that has each proc is kept, and one
                // weapon can fill both slots.
                if (chainWeapon == null && WeaponProcs.HasChain(prefabDrop.m_itemData))
                    chainWeapon = prefab.name;
                if (immobilizeWeapon == null && WeaponProcs.HasImmobilize(prefabDrop.m_itemData))
                    immobilizeWeapon = prefab.name;
            }
            SelfTest.Line("  proc weapons: chain " + (chainWeapon ?? "-") + ", immobilize " + (immobilizeWeapon ?? "-"));
            // Passes if either proc weapon was found; a missing one is simply skipped in the loop
            // below.
            SelfTest.Check(chainWeapon != null || immobilizeWeapon != null, "a weapon with a proc exists", ref tally);

            string[] procWeapons = new string[2] { chainWeapon, immobilizeWeapon };
            foreach (string weaponName in procWeapons)
            {
                if (weaponName == null)
                    continue;
                SelfTest.Clear(p);
                ItemDrop.ItemData given = SelfTest.Give(p, weaponName);
                if (given == null)
                {
                    SelfTest.Check(false, weaponName + " given", ref tally);
                    continue;
                }
                // The prefab's shared data reference is kept so that a per-item copy can later be
                // told apart from the prefab's own object.
                ItemDrop.ItemData.SharedData prefabShared = db.GetItemPrefab(weaponName).GetComponent<ItemDrop>().m_itemData.m_shared;
                ItemDrop dropped = ItemDrop.DropItem(given, 1, p.transform.position + p.transform.forward * 1.5f + Vector3.up, Quaternion.identity);
                // The item is removed from the inventory after the drop, so only the picked-up
                // item can match the name search below.
                p.GetInventory().RemoveItem(given);
                yield return SelfTest.W(0.5f);

                if (dropped == null)
                {
                    SelfTest.Check(false, weaponName + " dropped", ref tally);
                    continue;
                }
                // The cast to object forces a reference comparison, so true means the dropped item
                // carries a different SharedData instance than the prefab.
                bool droppedHadCopy = (object)dropped.m_itemData.m_shared != (object)prefabShared;
                p.Pickup(dropped.gameObject, false, false);
                yield return SelfTest.W(0.5f);

                ItemDrop.ItemData picked = null;
                foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems())
                {
                    // There is no break, so if several items match, the last one in inventory
                    // order is used.
                    if (item.m_dropPrefab != null && item.m_dropPrefab.name == weaponName)
                        picked = item;
                }
                if (picked == null)
                {
                    SelfTest.Check(false, weaponName + " picked up", ref tally);
                }
                else
                {
                    float chain = WeaponProcs.Chain(picked, false);
                    float immobilize = WeaponProcs.Immobilize(picked, false);
                    SelfTest.Line(string.Format("  {0}: picked item carries {1} of the shared data (drop had {2}); chain {3:0.##}, immobilize {4:0.##}", weaponName, (object)picked.m_shared != (object)prefabShared ? "its own copy" : "the prefab's", droppedHadCopy ? "a copy" : "the prefab's", chain, immobilize));
                    // The proc that is checked depends on which slot the name came from; a weapon
                    // found for both slots is tested for both procs.
                    SelfTest.Check((weaponName != chainWeapon || chain > 0f) && (weaponName != immobilizeWeapon || immobilize > 0f), weaponName + " keeps its proc after pickup", ref tally);
                }
            }

            SelfTest.Clear(p);
            SelfTest.Line(string.Format("  Keep shared item data: {0}", (object)Plugin.KeepSharedItemData.Value));
            // The count is taken before any wood is spawned, so the later check can tell whether
            // the destroyed drops left entries behind.
            int trackedBefore = SharedItemGuard.Tracked;
            List<WeakReference> sharedRefs = new List<WeakReference>();
            List<ItemDrop> woodDrops = new List<ItemDrop>();
            GameObject wood = db.GetItemPrefab("Wood");
            for (int n = 0; n < 20; ++n)
            {
                ItemDrop woodDrop = UnityEngine.Object.Instantiate<GameObject>(wood, p.transform.position + new Vector3(2f + n * ArenaBumpsMax, 1f, 2f), Quaternion.identity).GetComponent<ItemDrop>();
                if (woodDrop == null)
                    continue;
                woodDrops.Add(woodDrop);
                // Weak references do not keep the shared data alive; they only show whether it
                // survives collection.
                sharedRefs.Add(new WeakReference(woodDrop.m_itemData.m_shared));
            }
            yield return SelfTest.W(0.5f);

            foreach (ItemDrop woodDrop in woodDrops)
            {
                if (woodDrop != null)
                    ZNetScene.instance.Destroy(woodDrop.gameObject);
            }
            yield return null;
            yield return null;
            yield return SelfTest.W(0.5f);

            Registry.Live(Registry.Drops, new List<ItemDrop>());
            // Clearing the list drops this method's last strong references to the wood drops
            // before collection runs.
            woodDrops = null;
            yield return null;

            // Collect, wait for finalizers, then collect again, so objects released by finalizers
            // are reclaimed in the second pass.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            int alive = 0;
            foreach (WeakReference sharedRef in sharedRefs)
            {
                if (sharedRef.IsAlive)
                    ++alive;
            }
            SelfTest.Line(string.Format("  {0} items dropped and destroyed: shared data copies still alive after GC {1} of {2}; guard remembers {3} -> {4} kinds", sharedRefs.Count, alive, sharedRefs.Count, trackedBefore, SharedItemGuard.Tracked));
            SelfTest.Check(SharedItemGuard.Tracked == trackedBefore, "the guard remembers no copy of a dropped item", ref tally);
            // Fails if any instantiated wood lacked an ItemDrop, since those were skipped and
            // never tracked.
            SelfTest.Check(sharedRefs.Count == 20, string.Format("{0} items created", 20), ref tally);
            // Allows up to half of the 20 shared data objects to survive collection before the
            // check fails.
            SelfTest.Check(alive <= 10, "destroyed items' shared data is released (conservative GC may keep a few)", ref tally);
            SelfTest.Line("  mem1023: " + (tally.bad == 0 ? "OK" : "FAIL, " + tally.bad.ToString() + " problem(s)"));
            SelfTest.Line("  errors: " + SelfTest.ErrStop());
        }
    }
}
