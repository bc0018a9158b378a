/*
 * Runs an in-game check, as a coroutine, that weapon procs survive a drop-and-pickup round trip
 * and that dropped items' shared data can be collected once destroyed. It first scans ObjectDB for
 * a weapon with a chain proc and one with an immobilize proc. It gives each to the player, drops
 * it, picks it back up and reads the proc values off the item now in the inventory. It then spawns
 * 20 Wood drops, keeps only weak references to their shared data, destroys them and forces garbage
 * collection. Every check goes through Fail with one shared Tally, between ErrStart and ErrStop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static IEnumerator Run(Player p)
        {
            ErrStart();
            Tally g;
            // g starts at zero failures and is passed by ref to each Fail, so all results gather
            // in this one value.
            g.bad = 0;

            var db = ObjectDB.instance;
            string procName = null, immobName = null;
            foreach (var gm in db.m_items)
            {
                var d = gm ? gm.GetComponent<ItemDrop>() : null;
                if (d == null) continue;
                // Only the first match of each kind is kept, and one weapon that has both procs
                // can fill both names, so the loop below then tests it twice.
                if (procName == null && WeaponProcs.HasChain(d.m_itemData)) procName = gm.name;
                if (immobName == null && WeaponProcs.HasImmobilize(d.m_itemData)) immobName = gm.name;
            }
            Line("  proc weapons: chain " + (procName ?? "-") + ", immobilize " + (immobName ?? "-"));
            Fail(procName != null || immobName != null, "a weapon with a proc exists", ref g);

            foreach (var name in new[] { procName, immobName })
            {
                if (name == null) continue;
                Clear(p);
                var it = Give(p, name);
                if (it == null) { Fail(false, name + " given", ref g); continue; }
                // The prefab's shared data, read before the drop, is the baseline for telling
                // whether the dropped and the picked-up item carry their own copy.
                var prefabShared = db.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.m_shared;
                var drop = ItemDrop.DropItem(it, 1, p.transform.position + p.transform.forward * 1.5f + Vector3.up,
                    Quaternion.identity);
                // Removing the original means the inventory search below can only find the item
                // that came back through pickup.
                p.GetInventory().RemoveItem(it);
                yield return Wait(0.5f);
                if (!drop) { Fail(false, name + " dropped", ref g); continue; }
                var droppedOwnCopy = drop.m_itemData.m_shared != prefabShared;
                p.Pickup(drop.gameObject);
                yield return Wait(0.5f);
                ItemDrop.ItemData back = null;
                foreach (var m in p.GetInventory().GetAllItems())
                    if (m.m_dropPrefab && m.m_dropPrefab.name == name) back = m;
                if (back == null) { Fail(false, name + " picked up", ref g); continue; }
                var chain = WeaponProcs.Chain(back), immob = WeaponProcs.Immobilize(back);
                Line(string.Format("  {0}: picked item carries {1} of the shared data (drop had {2}); chain {3:0.##}, immobilize {4:0.##}",
                    name, back.m_shared != prefabShared ? "its own copy" : "the prefab's",
                    droppedOwnCopy ? "a copy" : "the prefab's", chain, immob));
                // Each weapon must keep only the proc it was picked for: the chain weapon needs
                // chain > 0, the immobilize weapon needs immobilize > 0, and a weapon picked for
                // both needs both.
                Fail((name != procName || chain > 0f) && (name != immobName || immob > 0f), name + " keeps its proc after pickup", ref g);
            }
            Clear(p);

            Line("  Keep shared item data: " + Plugin.KeepSharedItemData.Value);

            int baseTracked = SharedItemGuard.Tracked;
            var refs = new List<WeakReference>();
            var drops = new List<ItemDrop>();
            var wood = db.GetItemPrefab("Wood");
            for (int i = 0; i < 20; i++)
            {
                var gm = Object.Instantiate(wood, p.transform.position + new Vector3(2f + i * 0.3f, 1f, 2f), Quaternion.identity);
                var d = gm.GetComponent<ItemDrop>();
                if (d == null) continue;
                drops.Add(d);
                refs.Add(new WeakReference(d.m_itemData.m_shared));
            }
            yield return Wait(0.5f);
            foreach (var d in drops) if (d != null) ZNetScene.instance.Destroy(d.gameObject);
            yield return null;
            yield return null;
            yield return Wait(0.5f);
            Registry.Live(Registry.Drops, new List<ItemDrop>());
            // Nulling the list stops this coroutine's own locals from keeping the ItemDrop objects
            // reachable.
            drops = null;
            yield return null;
            // Collecting, waiting for finalizers and collecting again also reclaims objects that
            // finalizers release, before the weak references are counted.
            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();
            System.GC.Collect();
            int alive = 0;
            foreach (var r in refs) if (r.IsAlive) alive++;
            Line(string.Format("  {0} items dropped and destroyed: shared data copies still alive after GC {1} of {2}; guard remembers {3} -> {4} kinds",
                refs.Count, alive, refs.Count, baseTracked, SharedItemGuard.Tracked));
            Fail(SharedItemGuard.Tracked == baseTracked, "the guard remembers no copy of a dropped item", ref g);
            Fail(refs.Count == 20, $"{20} items created", ref g);
            // Up to half of the 20 copies may still be alive and the check still passes.
            Fail(alive <= 10, "destroyed items' shared data is released (conservative GC may keep a few)", ref g);
            Line("  mem1023: " + (g.bad == 0 ? "OK" : "FAIL, " + g.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
