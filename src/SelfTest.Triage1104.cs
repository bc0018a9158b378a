/*
 * Runs two batches of live-world checks for the talent tree mod and prints a pass or fail line for
 * each, plus a summary per batch. Each batch zeroes acBad, brackets its run with ErrStart and
 * ErrStop, and before every check calls Clear, Rows with no arguments, SetGodMode and ToArena in
 * the same order, then runs the check through Safe under its label. The checks spawn real prefabs
 * near the player and add stat rows through Rows with Mod entries. They then call into the mod's
 * own classes (WaterCombat, Companions, CraftSaddle, ShipCrate, XpSources, CraftDraft) and pass a
 * condition and a message to Ac. Most checks destroy what they spawned and remove what they added
 * to the bag before returning.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Splatform;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// 1.10.4's triage bugs as direct checks: each one runs in a fresh arena with god mode on, and the
        /// step ends with its fail count and the errors logged meanwhile.
        /// </summary>
        private static IEnumerator Triage1104Step(Player p)
        {
            // ErrStart here and ErrStop in the summary bracket the whole batch, so the error text
            // reported covers all eight checks together rather than one.
            ErrStart();
            // Zeroed per batch so the summary's OK or FAIL count reflects only this batch; a count
            // left from an earlier step would report failures here.
            acBad = 0;
            // The cast on each entry gives every tuple the same element type so they fit one
            // array; a new check is added as one more row with its label.
            foreach (var step in new[]
            {
                (n: "t2009 fish catch once", run: (Func<Player, IEnumerator>)T2009Fish),
                (n: "t2003 shields in water", run: (Func<Player, IEnumerator>)T2003Shields),
                (n: "t2021 burn kill credit", run: (Func<Player, IEnumerator>)T2021Burn),
                (n: "t2026/t2039 companion follow", run: (Func<Player, IEnumerator>)T2026Companion),
                (n: "t2013/t2014 saddle", run: (Func<Player, IEnumerator>)T2013Saddle),
                (n: "t2023 drakkar crate", run: (Func<Player, IEnumerator>)T2023Drakkar),
                (n: "t2018 portal crate", run: (Func<Player, IEnumerator>)T2018Portal),
                (n: "t2006 nearby chests", run: (Func<Player, IEnumerator>)T2006Chests),
            })
            {
                // These four steps run before every check, not once per batch, so each check
                // starts from the same setup whatever the previous check left behind.
                Clear(p);
                Rows();
                p.SetGodMode(true);
                // Yielding the ToArena coroutine means the check below starts only after it has
                // finished.
                yield return ToArena(p);
                // step.run(p) only builds the coroutine; its body runs as Safe iterates it, with
                // the label passed alongside.
                yield return Safe(step.n, step.run(p));
            }

            // With acBad at 2, for example, this prints "  triage1104: 2 FAIL(s); errors: "
            // followed by whatever ErrStop returns.
            Line("  triage1104: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        // The first pickup of a landed fish is a catch and marks the fish in the bag; dropping that fish
        // and picking it up again is no new catch and gives no bonus.
        private static IEnumerator T2009Fish(Player p)
        {
            var inv = p.GetInventory();
            GameObject pf = ZNetScene.instance.GetPrefab("Fish1");
            if (pf == null) { Ac(false, "t2009 no Fish1 prefab"); yield break; }
            // The fish is spawned 1.5 m ahead of the player, grounded and lifted 0.2 m.
            var go = UnityEngine.Object.Instantiate(pf, Ground(p.transform.position + p.transform.forward * 1.5f) + Vector3.up * 0.2f, Quaternion.identity);
            yield return W(1.5f);
            var f = go.GetComponent<Fish>();
            // Counting by the shared item name includes any fish already in the bag, so only the
            // change from n0 matters.
            int n0 = inv.CountItems(pf.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
            // Read before Interact, so it reflects the fish as it lay before the pickup.
            bool outOfWater = f.IsOutOfWater();
            f.Interact(p, false, false);
            yield return W(1.0f);
            // Events.Since gives seconds since the last catch trigger; a value under 1.5 s right
            // after the pickup ties the trigger to this pickup.
            float since = Events.Since(Trigger.Catch);
            int n1 = inv.CountItems(pf.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
            Ac(outOfWater && since < 1.5f && n1 == n0 + 1,
               $"t2009 first pickup of a landed fish is a catch: out of water {outOfWater}, «on catch» {since:0.0} s ago, fish {n0}->{n1}");
            // The bag item is matched by drop prefab name rather than shared name; caught stays
            // null if none matches, and the mark check then fails instead of throwing.
            var caught = inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "Fish1");
            Ac(caught?.m_customData != null && caught.m_customData.ContainsKey("pt.fish.caught"), "t2009 the fish in the bag carries the catch mark");
            if (caught == null) yield break;
            // Only one fish from the stack is dropped.
            p.DropItem(inv, caught, 1);
            yield return W(2.5f);
            // The dropped fish is taken as the nearest Fish within 6 m of the player; any other
            // fish lying nearer would be chosen instead.
            Fish dropped = UnityEngine.Object.FindObjectsByType<Fish>(FindObjectsSortMode.None)
                .Where(x => x != null && Vector3.Distance(x.transform.position, p.transform.position) < 6f)
                .OrderBy(x => Vector3.Distance(x.transform.position, p.transform.position)).FirstOrDefault();
            if (dropped == null) { Ac(false, "t2009 dropped fish not found"); yield break; }
            dropped.Interact(p, false, false);
            yield return W(1.0f);
            // The first catch was under 1.5 s old at its reading, and 2.5 s plus 1.0 s more have
            // been yielded since. A value above 2 s therefore means the second pickup fired no new
            // trigger, while a fresh one would read about 1 s.
            float again = Events.Since(Trigger.Catch);
            int n2 = inv.CountItems(pf.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
            Ac(again > 2f && n2 == n1,
               $"t2009 dropped and picked up again is no new catch: «on catch» {again:0.0} s ago (>2 expected), fish {n1}->{n2} (no bonus)");
            // Removes up to 99 fish by shared name, including any that were in the bag before the
            // check.
            inv.RemoveItem(pf.GetComponent<ItemDrop>().m_itemData.m_shared.m_name, 99);
        }

        /// <summary>
        /// A second batch with the same per-check setup and summary format under its own label; it
        /// also zeroes acBad, so its count stands apart from the first batch.
        /// </summary>
        private static IEnumerator Triage1104bStep(Player p)
        {
            ErrStart();
            acBad = 0;
            foreach (var step in new[]
            {
                (n: "t1974 sight rpc", run: (Func<Player, IEnumerator>)T1974Rpc),
                (n: "t1924 ward poison", run: (Func<Player, IEnumerator>)T1924Ward),
                (n: "t1997 careful builder", run: (Func<Player, IEnumerator>)T1997Careful),
                (n: "t1999 door shut", run: (Func<Player, IEnumerator>)T1999Door),
                (n: "t1950 ram finds dummy", run: (Func<Player, IEnumerator>)T1950Dummy),
                (n: "t1994 pair stance", run: (Func<Player, IEnumerator>)T1994Stance),
                (n: "t1787 ring worn for others", run: (Func<Player, IEnumerator>)T1787Ring),
                (n: "t1989 loading shelter", run: (Func<Player, IEnumerator>)T1989Grace),
            })
            {
                Clear(p);
                Rows();
                p.SetGodMode(true);
                yield return ToArena(p);
                yield return Safe(step.n, step.run(p));
            }
            Line("  triage1104b: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        private static IEnumerator T1974Rpc(Player p)
        {
            // Reads ZRoutedRpc's m_functions field by reflection as an IDictionary whose keys are
            // the stable hash codes of RPC names; if the field cannot be read, both results are
            // false.
            var fn = HarmonyLib.Traverse.Create(ZRoutedRpc.instance).Field("m_functions").GetValue() as IDictionary;
            bool open = fn != null && fn.Contains(StringExtensionMethods.GetStableHashCode("PT_SightAsk"));
            bool comp = fn != null && fn.Contains(StringExtensionMethods.GetStableHashCode("PT_CompMsg"));
            Ac(open && comp, $"t1974 answers registered from the world's start without the mastery: map sight {open}, companions {comp}");
            // The check needs no frames; yield break just lets it run as a coroutine like the
            // others.
            yield break;
        }
    }
}
