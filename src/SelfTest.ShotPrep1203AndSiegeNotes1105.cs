/*
 * Two coroutine steps of an in-game self-test, each logging its checks through Line and bracketing
 * its run with ErrStart and ErrStop. The first turns dev mode on, waits for the remote tree to
 * arrive, grants points, and places a chest of jewels in front of the player. It then blocks until
 * a flag file appears, so someone can look at the screen, and afterwards restores the prior dev
 * setting. The second changes which tree rows are active through Rows, waits, and compares live
 * numbers against the values taken before the change. It covers ammo stack sizes, how much rolled
 * gear affixes are boosted, and what the ballista inherits from a crossbow.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using PassiveTree.Loot;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        #region Shot 1203 — the planner-field sockets

        private static IEnumerator ShotPrep1203Step(Player p)
        {
            ErrStart();
            // acBad is read in the closing summary line, so zeroing it here keeps that tally to
            // this step alone.
            acBad = 0;
            var prior = WebConfig.Dev;
            bool took = false;
            // The handler only raises a flag; it is removed again right after the wait, so later
            // Applied events do not touch this closure.
            Action onApplied = () => took = true;
            TreeRemote.Applied += onApplied;
            WebConfig.SetDev(true);
            float t0 = Time.realtimeSinceStartup;
            while (!took && Time.realtimeSinceStartup - t0 < 25f) yield return new WaitForSecondsRealtime(0.5f);
            TreeRemote.Applied -= onApplied;
            Line("  dev mode on (was " + (prior ? "on" : "off") + "), the planner's tree " +
                 (took ? "taken" : "NOT taken in 25 s") + ": " + RemoteStatus.Plain());
            yield return new WaitForSecondsRealtime(1.0f);
            Progress pg = Progress.Current;
            // Progress.Current may be null, and then no points are added and the log shows -1.
            pg?.AddBonusPoints(300);
            Line($"  free tree points: {pg?.AvailablePoints ?? -1}");

            // A chest, ~2.5 m in front of the owner on the ground, and radius jewels in it.
            Vector3 fwd = p.transform.forward;
            // Flattening the forward vector before normalizing keeps the chest on level ground
            // even when the player looks up or down.
            fwd.y = 0f;
            fwd.Normalize();
            Vector3 at = p.transform.position + fwd * 2.5f;
            // If no ground height is found, the chest keeps the player's own height.
            if (ZoneSystem.instance.GetGroundHeight(at, out float ground)) at.y = ground;
            GameObject chestPrefab = ZNetScene.instance.GetPrefab("piece_chest_wood");
            Container chest = chestPrefab != null
                ? Object.Instantiate(chestPrefab, at, Quaternion.LookRotation(-fwd)).GetComponent<Container>()
                : null;
            Ac(chest != null, "a chest stands in front");
            int jewelled = 0;
            List<string> sent = new List<string>();
            if (chest != null)
            {
                var inv = chest.GetInventory();
                Jewels.Kind[] kinds = Jewels.All;
                for (int i = 0; i < kinds.Length; i++)
                {
                    Jewels.Kind k = kinds[i];
                    // Because && binds tighter than ||, the last clause skips a kind only when all
                    // three hold: no zone, a negative fixed radius, and no base. For example, Zone
                    // 0, FixedRadius -1 and Base null is skipped, while FixedRadius 0 is kept.
                    if (k == null || Jewels.Blank(k) || k.Zone <= 0f && k.FixedRadius < 0 && k.Base == null) continue;
                    GameObject pr = ZNetScene.instance.GetPrefab(k.Id);
                    if (pr == null) continue;
                    ItemDrop.ItemData item;
                    if (k.Base != null)
                    {
                        // a base jewel is rolled from its prefab's item data.
                        item = pr.GetComponent<ItemDrop>().m_itemData.Clone();
                        item.m_dropPrefab = pr;
                        item.m_stack = 1;
                        item.m_customData = new Dictionary<string, string>();
                        LootRoller.Generate(item, 100, ItemRarity.Rare, 0f, new System.Random(), "shotprep", out _);
                    }
                    else
                    {
                        // an EVENT radius jewel cannot be rolled — it has no mods to pick
                        // from: it comes spawned, carrying its own affixes, then goes in the chest.
                        // It is spawned high above the ground, given a frame, then the made item
                        // is kept and the world object removed.
                        var made = Object.Instantiate(pr, at + Vector3.up * 30f, Quaternion.identity);
                        var drop = made.GetComponent<ItemDrop>();
                        // One frame passes so the spawned drop can set up its item data before it
                        // is cloned.
                        yield return null;
                        item = drop.m_itemData.Clone();
                        item.m_dropPrefab = pr;
                        var nview = drop.GetComponent<ZNetView>();
                        // A networked object is removed through the scene so the removal is
                        // synced; a plain local object is destroyed directly.
                        if (nview != null && nview.IsValid())
                            ZNetScene.instance.Destroy(drop.gameObject);
                        else
                            Object.Destroy(drop.gameObject);
                    }
                    // Only items the inventory accepts are counted, so a full chest lowers
                    // jewelled without failing the loop.
                    if (inv.AddItem(item))
                    {
                        jewelled++;
                        sent.Add(k.Id);
                    }
                }
            }
            // At least four jewels must reach the chest for this check to pass.
            Ac(jewelled >= 4, $"the chest holds {jewelled} radius jewels: {string.Join(AgComma, sent)}");
            // Flag-gated exit: the owner checks the result and writes the flag.
            string flag = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal),
                "Documents/ClaudeProjects/PathOfSelnotix/agents/_runs/go-1203.flag");
            // A flag left over from an earlier run is removed first, or the wait below would end
            // at once; any file error is ignored.
            try { if (System.IO.File.Exists(flag)) System.IO.File.Delete(flag); } catch { }
            p.Message(MessageHud.MessageType.Center, "Points and the chest are ready");
            Line("  waiting for the owner's screenshot (" + flag + ")");
            float w0 = Time.realtimeSinceStartup;
            // The wait is capped at 3500 real seconds, which is about 58 minutes.
            while (!System.IO.File.Exists(flag) && Time.realtimeSinceStartup - w0 < 3500f)
                yield return new WaitForSecondsRealtime(1f);
            Line($"  the owner is done after {(Time.realtimeSinceStartup - w0) / 60f:0.0} min");
            // The dev setting goes back to what it was before the step, whatever the outcome.
            WebConfig.SetDev(prior);
            Line("  shotprep1203: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") +
                 "; errors: " + ErrStop());
        }

        #endregion

        #region Shot 1105 — the final stretch notes

        private static IEnumerator SiegeNotes1105Step(Player p)
        {
            // Unlimited ammunition, the local mods and their numbers, and the ballista: its
            // share of the builder's extra projectiles and chain, and the crossbow's pierce.
            ErrStart();
            // This step keeps its own local fail count instead of using acBad.
            int bad = 0;
            void Check(bool ok, string msg)
            {
                Line((ok ? "OK: " : "FAIL: ") + msg);
                if (!ok) bad++;
            }
            SelfTest.Clear(p);
            SelfTest.Rows();
            // Rows with no arguments clears the active rows before anything is measured.
            yield return W(ArenaBumpsMax);

            // 1. Arrows and bolts stack past any practical limit while the node is owned —
            // and fall back the moment it goes.
            var bolt = ObjectDB.instance.GetItemPrefab("BoltIron").GetComponent<ItemDrop>().m_itemData;
            var arrow = ObjectDB.instance.GetItemPrefab("ArrowWood").GetComponent<ItemDrop>().m_itemData;
            int boltBase = bolt.m_shared.m_maxStackSize;
            int arrowBase = arrow.m_shared.m_maxStackSize;
            SelfTest.Rows(new Mod(Stat.CapacityUnlimited, 1f) { Overs = new[] { Subject.Ammo } });
            ResourceCells.Tick(p);
            yield return W(0.6f);
            ResourceCells.Tick(p);
            yield return W(0.2f);
            Line($"  stacks: bolts {boltBase} -> {bolt.m_shared.m_maxStackSize}, " +
                 $"arrows {arrowBase} -> {arrow.m_shared.m_maxStackSize}");
            // A limit of 100000 counts as having no practical limit.
            Check(bolt.m_shared.m_maxStackSize >= 100000 && arrow.m_shared.m_maxStackSize >= 100000,
                "unlimited ammunition: arrow and bolt stacks have no practical limit");
            SelfTest.Rows();
            ResourceCells.Tick(p);
            yield return W(0.6f);
            ResourceCells.Tick(p);
            yield return W(0.2f);
            // Removing the row must bring back exactly the values read before it was added.
            Check(bolt.m_shared.m_maxStackSize == boltBase && arrow.m_shared.m_maxStackSize == arrowBase,
                $"the node gone: stacks back to {bolt.m_shared.m_maxStackSize}, {arrow.m_shared.m_maxStackSize}");

            // 2. A real crossbow rolled by the mod pass — which local mods it got depends
            // on the roll, so look for one that carries a local mod at all; then +25% effect
            // lifts that number by a quarter, and a sword is left alone.
            var rng = new System.Random(Environment.TickCount);
            ItemDrop.ItemData gear = null;
            float before = 0f;
            Stat hit = Stat.DamagePct;
            for (int attempt = 0; attempt < 300 && gear == null; attempt++)
            {
                var prefab = ObjectDB.instance.GetItemPrefab("CrossbowArbalest");
                ItemDrop.ItemData cand = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                cand.m_dropPrefab = prefab;
                cand.m_customData = new System.Collections.Generic.Dictionary<string, string>();
                LootRoller.Generate(cand, 60, ItemRarity.Rare, 0f, rng, "drop", out _);
                // Only positive rows that are not More are kept, so before is above zero and the
                // after/before ratio in the check below is meaningful.
                var localMods = GearEvaluator.LocalMods(cand).Where(q => q.Form != Form.More && q.Value > 0f).ToList();
                if (localMods.Count > 0)
                {
                    gear = cand;
                    hit = localMods[0].Key;
                    before = GearEvaluator.Local(cand, hit);
                }
            }
            Check(gear != null, "a crossbow with a local row found");
            if (gear != null)
            {
                SelfTest.Rows(new Mod(Stat.EquipmentAffixEffectPct, 0.25f) { Form = Form.Inc, Overs = new[] { Subject.Crossbows } });
                yield return W(ArenaBumpsMax);
                float after = GearEvaluator.Local(gear, hit);
                ItemDrop.ItemData sword = ObjectDB.instance.GetItemPrefab("SwordBronze").GetComponent<ItemDrop>().m_itemData;
                // For example, a rolled value of 10 must become 12.5, giving a ratio of 1.25
                // within 0.01. The sword's effect must stay at 1, since the row applies to
                // crossbows only.
                Check(before > 0f && Mathf.Abs(after / before - 1.25f) < 0.01f
                    && GearEvaluator.Effect(sword) == 1f,
                    $"+25% effect: local {hit} {before:0.###} -> {after:0.###}, a sword is untouched");
                SelfTest.Rows();
                yield return W(ArenaBumpsMax);
                // Once the row is cleared, the local value must return to the rolled number within
                // 0.001.
                Check(Mathf.Abs(GearEvaluator.Local(gear, hit) - before) < 0.001f,
                    "the row gone: back to the rolled number");
            }

            // 3. The builder: a crossbow with 20 bolts wearing "+1 projectile" and "+2 chain",
            // and the ballista's 50% share of both.
            ItemDrop.ItemData cb = Give(p, "CrossbowArbalest");
            ItemDrop.ItemData bolts = ((Humanoid)p).GetInventory().AddItem("BoltIron", 20, 1, 0, 0L, "", false, false);
            var crossbows = new[] { Subject.Crossbows };
            var share = new[] { Subject.Ballista, Subject.ProjectileBonuses };
            SelfTest.Rows(new Mod(Stat.ExtraProjectiles, 1f) { Overs = crossbows },
                          new Mod(Stat.ProjectileChain, 2f) { Overs = crossbows });
            yield return W(ArenaBumpsMax);
            // With the builder's rows but no transfer row, the ballista should get nothing.
            Ballista.Snapshot withBuilder = Ballista.Take(p, cb, bolts);
            Check(withBuilder.Extra == 0f && withBuilder.Chain == 0f,
                $"no share: the builder's +1 projectile and +2 chain stay his " +
                $"(extra {withBuilder.Extra}, chain {withBuilder.Chain})");
            SelfTest.Rows(new Mod(Stat.ExtraProjectiles, 1f) { Overs = crossbows },
                          new Mod(Stat.ProjectileChain, 2f) { Overs = crossbows },
                          new Mod(Stat.ModifierTransferPct, 0.5f) { Form = Form.Flat, Overs = share });
            yield return W(ArenaBumpsMax);
            // shared includes both the builder's rows and the transfer row, while sharedR has only
            // the transfer row. Their difference isolates what the builder passes on: 0.5 × 1 =
            // 0.5 extra and 0.5 × 2 = 1 chain.
            Ballista.Snapshot shared = Ballista.Take(p, cb, bolts);
            SelfTest.Rows(new Mod(Stat.ModifierTransferPct, 0.5f) { Form = Form.Flat, Overs = share });
            yield return W(ArenaBumpsMax);
            Ballista.Snapshot sharedR = Ballista.Take(p, cb, bolts);
            Check(Mathf.Abs(shared.Extra - sharedR.Extra - 0.5f) < 0.01f
                && Mathf.Abs(shared.Chain - sharedR.Chain - 1f) < 0.01f,
                $"50% share of +1 projectile, +2 chain: extra +{shared.Extra - sharedR.Extra:0.00} " +
                $"(a 50% chance), chain +{shared.Chain - sharedR.Chain:0.00}");
            SelfTest.Rows();
            yield return W(ArenaBumpsMax);

            // 4. The ORIGINAL crossbow's own affixes count once it is copied: Pierce,
            // extra projectiles and faster fire all join the ballista's numbers.
            Ballista.TestCrossbowRows = new System.Collections.Generic.List<Mod> {
                new Mod(Stat.ExtraProjectiles, 1f) { Overs = crossbows },
                new Mod(Stat.ProjectilePierce, 2f) { Overs = crossbows },
                new Mod(Stat.FireRatePct, 0.5f) { Form = Form.Inc, Overs = crossbows }
            };
            Ballista.Snapshot withRows = Ballista.Take(p, cb, bolts);
            Ballista.TestCrossbowRows = new System.Collections.Generic.List<Mod>();
            Ballista.Snapshot noRows = Ballista.Take(p, cb, bolts);
            Ballista.TestCrossbowRows = null;
            // The check needs exactly 1 extra and 2 pierce, and an interval below 70% of the
            // baseline. If the interval scales as 1/(1+0.5), 2.0 s becomes about 1.33 s, which is
            // under the 1.4 s bound.
            Check(Mathf.Abs(withRows.Extra - 1f) < 0.01f && Mathf.Abs(withRows.Pierce - 2f) < 0.01f
                && withRows.Interval < noRows.Interval * 0.7f,
                $"the copied crossbow's rows in full: extra {withRows.Extra:0.00}, " +
                $"pierce {withRows.Pierce:0.00}, interval {noRows.Interval:0.00}s -> {withRows.Interval:0.00}s");

            // The 50% is a chance: over many rolls, one projectile comes about half the time.
            int down = 0, up = 0;
            // Over 2000 rolls at 0.5 the expected count is 1000 ones; 850 to 1150 is the accepted
            // band.
            for (int i = 0; i < 2000; i++)
            {
                int roll = Ballista.Snapshot.Roll(0.5f);
                if (roll == 0) down++; else if (roll == 1) up++;
            }
            // Requiring down + up to equal 2000 also checks that Roll(0.5f) only ever returns 0 or
            // 1.
            Check(down + up == 2000 && up > 850 && up < 1150,
                $"0.5 is a chance: {up} of 2000 gave one");

            // The player is cleared and the rows reset before reporting, so later steps start from
            // a clean state.
            SelfTest.Clear(p);
            SelfTest.Rows();
            Line("  siegenotes1105: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
        #endregion
    }
}
