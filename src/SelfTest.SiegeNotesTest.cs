/*
 * A coroutine self-test that checks three features in turn and prints one line per check. First,
 * the unlimited-capacity row for ammo must raise arrow and bolt stack sizes, and clearing it must
 * restore them. Second, a crossbow-only affix-effect row must scale a rolled crossbow's local
 * value by 25% and leave a sword alone. Third, the Ballista snapshot must take none, half or all
 * of the player's crossbow rows. Each stage sets rows through Rows, waits with W, and then reads
 * results, and Check tallies failures in bad.
 */
using PassiveTree.Loot;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // siegenotes1105: unlimited ammunition, crossbow gear effect, and the mounted crossbow's share of the builder's rows.
        private static IEnumerator SiegeNotesTest(Player p)
        {
            ErrStart();
            int bad = 0;

            // Counts each failed check in the enclosing bad counter and prints it with an ok or
            // FAIL prefix, so the final summary line can report the total.
            void Check(bool ok, string what)
            {
                if (!ok) bad++;
                Line((ok ? "  ok   " : "  FAIL ") + what);
            }

            // Starts from an empty row set so that rows from earlier tests do not skew the stack
            // sizes recorded below.
            Clear(p);
            Rows(Array.Empty<Mod>());
            yield return W(0.3f);

            ItemDrop.ItemData bolts = ObjectDB.instance.GetItemPrefab("BoltIron").GetComponent<ItemDrop>().m_itemData;
            ItemDrop.ItemData arrows = ObjectDB.instance.GetItemPrefab("ArrowWood").GetComponent<ItemDrop>().m_itemData;
            // The original stack sizes are saved before any row is applied so the check after
            // removal can compare against them; the later reads go through the same prefab item
            // data.
            int boltStack = bolts.m_shared.m_maxStackSize;
            int arrowStack = arrows.m_shared.m_maxStackSize;
            Rows(new Mod[] { new Mod(Stat.CapacityUnlimited, 1f, false) { Overs = new Subject[] { Subject.Ammo } } });
            // Ticks twice with waits in between, giving the row time to take effect before the
            // stacks are read.
            ResourceCells.Tick(p);
            yield return W(0.6f);
            ResourceCells.Tick(p);
            yield return W(0.2f);

            Line(string.Format("  stacks: bolts {0} -> {1}, arrows {2} -> {3}", boltStack, bolts.m_shared.m_maxStackSize, arrowStack, arrows.m_shared.m_maxStackSize));
            // 100000 is the threshold used here for no practical limit.
            Check(bolts.m_shared.m_maxStackSize >= 100000 && arrows.m_shared.m_maxStackSize >= 100000, "unlimited ammunition: arrow and bolt stacks have no practical limit");
            Rows(Array.Empty<Mod>());
            ResourceCells.Tick(p);
            yield return W(0.6f);
            ResourceCells.Tick(p);
            yield return W(0.2f);

            // Clearing the rows and ticking again must put both stack sizes back to exactly the
            // saved values.
            Check(bolts.m_shared.m_maxStackSize == boltStack && arrows.m_shared.m_maxStackSize == arrowStack, string.Format("the node gone: stacks back to {0}, {1}", bolts.m_shared.m_maxStackSize, arrows.m_shared.m_maxStackSize));

            // Seeded from TickCount, so each run rolls different crossbows; the loop makes up to
            // 300 attempts and stops at the first one that has a usable local row.
            System.Random rng = new System.Random(Environment.TickCount);
            ItemDrop.ItemData rolledBow = null;
            float rolled = 0f;
            Stat key = Stat.DamagePct;
            for (int i = 0; i < 300 && rolledBow == null; i++)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab("CrossbowArbalest");
                // Cloned with fresh custom data, so the rolls do not write into the prefab's
                // shared item.
                ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                item.m_dropPrefab = prefab;
                item.m_customData = new Dictionary<string, string>();
                LootRoller.Generate(item, 60, ItemRarity.Rare, 0f, rng, "drop", out string name);
                // Keeps only positive rows that are not of the More form; the first match's key is
                // the one tracked below.
                List<Mod> local = GearEvaluator.LocalMods(item).Where(q => q.Form != Form.More && q.Value > 0f).ToList();
                if (local.Count > 0)
                {
                    rolledBow = item;
                    key = local[0].Key;
                    rolled = GearEvaluator.Local(item, key);
                }
            }
            Check(rolledBow != null, "a crossbow with a local row found");

            if (rolledBow != null)
            {
                Rows(new Mod[] { new Mod(Stat.EquipmentAffixEffectPct, 0.25f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Crossbows } } });
                yield return W(0.3f);

                float boosted = GearEvaluator.Local(rolledBow, key);
                ItemDrop.ItemData sword = ObjectDB.instance.GetItemPrefab("SwordBronze").GetComponent<ItemDrop>().m_itemData;
                // For example, a rolled local value of 10 must read 12.5 under the row, which is a
                // ratio within 0.01 of 1.25, while the sword's effect stays exactly 1.
                Check(rolled > 0f && Mathf.Abs(boosted / rolled - 1.25f) < 0.01f && GearEvaluator.Effect(sword) == 1f, string.Format("+25% effect: local {0} {1:0.###} -> {2:0.###}, a sword is untouched", key, rolled, boosted));
                Rows(Array.Empty<Mod>());
                yield return W(0.3f);

                // Once the row is removed, the value must return to the rolled number within
                // 0.001.
                Check(Mathf.Abs(GearEvaluator.Local(rolledBow, key) - rolled) < 0.001f, "the row gone: back to the rolled number");
            }

            ItemDrop.ItemData arbalest = Give(p, "CrossbowArbalest");
            // Twenty iron bolts serve as the ammo passed to every snapshot below.
            ItemDrop.ItemData ammo = p.GetInventory().AddItem("BoltIron", 20, 1, 0, 0L, "", false, false);
            Subject[] crossbows = new Subject[] { Subject.Crossbows };
            Subject[] shared = new Subject[] { Subject.Ballista, Subject.ProjectileBonuses };
            Rows(new Mod[]
            {
                new Mod(Stat.ExtraProjectiles, 1f, false) { Overs = crossbows },
                new Mod(Stat.ProjectileChain, 2f, false) { Overs = crossbows }
            });
            yield return W(0.3f);

            // Without a transfer row, the builder's crossbow rows must add nothing to the
            // snapshot.
            Ballista.Snapshot alone = Ballista.Take(p, arbalest, ammo);
            Check(alone.Extra == 0f && alone.Chain == 0f, string.Format("no share: the builder's +1 projectile and +2 chain stay his (extra {0}, chain {1})", alone.Extra, alone.Chain));
            Rows(new Mod[]
            {
                new Mod(Stat.ExtraProjectiles, 1f, false) { Overs = crossbows },
                new Mod(Stat.ProjectileChain, 2f, false) { Overs = crossbows },
                new Mod(Stat.ModifierTransferPct, 0.5f, false) { Form = Form.Flat, Overs = shared }
            });
            yield return W(0.3f);

            Ballista.Snapshot withShare = Ballista.Take(p, arbalest, ammo);
            Rows(new Mod[] { new Mod(Stat.ModifierTransferPct, 0.5f, false) { Form = Form.Flat, Overs = shared } });
            yield return W(0.3f);

            // The snapshot with only the transfer row is the baseline, so the difference isolates
            // the shared part: 0.5 of +1 projectile gives 0.5, and 0.5 of +2 chain gives 1.
            Ballista.Snapshot shareOnly = Ballista.Take(p, arbalest, ammo);
            Check(Mathf.Abs(withShare.Extra - shareOnly.Extra - 0.5f) < 0.01f && Mathf.Abs(withShare.Chain - shareOnly.Chain - 1f) < 0.01f, string.Format("50% share of +1 projectile, +2 chain: extra +{0:0.00} (a 50% chance), chain +{1:0.00}", withShare.Extra - shareOnly.Extra, withShare.Chain - shareOnly.Chain));
            Rows(Array.Empty<Mod>());
            yield return W(0.3f);

            // Overriding the crossbow rows must carry them over in full; with 50% increased fire
            // rate the interval should fall to about 1/1.5 of the plain one, so the check requires
            // it to be below 0.7 of plain.
            Ballista.TestCrossbowRows = new List<Mod>
            {
                new Mod(Stat.ExtraProjectiles, 1f, false) { Overs = crossbows },
                new Mod(Stat.ProjectilePierce, 2f, false) { Overs = crossbows },
                new Mod(Stat.FireRatePct, 0.5f, false) { Form = Form.Inc, Overs = crossbows }
            };
            Ballista.Snapshot copied = Ballista.Take(p, arbalest, ammo);
            // An empty list gives the plain snapshot, and null afterwards removes the override.
            Ballista.TestCrossbowRows = new List<Mod>();
            Ballista.Snapshot plain = Ballista.Take(p, arbalest, ammo);
            Ballista.TestCrossbowRows = null;
            Check(Mathf.Abs(copied.Extra - 1f) < 0.01f && Mathf.Abs(copied.Pierce - 2f) < 0.01f && copied.Interval < plain.Interval * 0.7f, string.Format("the copied crossbow's rows in full: extra {0:0.00}, pierce {1:0.00}, interval {2:0.00}s -> {3:0.00}s", copied.Extra, copied.Pierce, plain.Interval, copied.Interval));

            int none = 0;
            int one = 0;
            // Over 2000 rolls at 0.5, every result must be 0 or 1, and the count of ones must fall
            // between 850 and 1150 around the expected 1000.
            for (int i = 0; i < 2000; i++)
            {
                int count = Ballista.Snapshot.Roll(0.5f);
                if (count == 0)
                    none++;
                else if (count == 1)
                    one++;
            }
            Check(none + one == 2000 && one > 850 && one < 1150, string.Format("0.5 is a chance: {0} of 2000 gave one", one));

            // Clears the player and the rows again so later tests start clean.
            Clear(p);
            Rows(Array.Empty<Mod>());
            Line("  siegenotes1105: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
