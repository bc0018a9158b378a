/*
 * Runs a coroutine self-test that places boars around the player, hands PRows the mod rows for
 * each stage, makes the player attack and writes measured values next to expected ones through
 * Line. The stages run in order: chain lightning with and without a Limit row, immobilize with and
 * without longer ailment duration, the immobilize death burst, damage per elemental ailment on the
 * target, armour wording and equipment chips, a rolled helmet's own armour and the character's
 * total armour. Counters such as ChainLightning.Casts and Immobilize.Applied are read before each
 * attack, and only the difference is reported. Every wait uses WaitForSecondsRealtime, so it runs
 * in real time whatever the time scale.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>Checks chain lightning, immobilize, the immobilize death burst, per-ailment damage and armour on worn items.</summary>
        private static IEnumerator ChainAndImmobilize(Player p)
        {
            Line("== chain lightning and immobilize");
            var spear = ItemByPrefab("SpearSplitner_Lightning");
            var nature = ItemByPrefab("SwordNiedhoggNature");
            // Puts WeaponProcs' chain and immobilize values next to each weapon's vanilla
            // spawn-on-hit chance and attack status effect. ItemByPrefab may give null, so -1 and
            // AgNone stand in for a missing item.
            Line("  moved procs: " + WeaponProcs.Moved
                + "; SpearSplitner_Lightning chain " + WeaponProcs.ChainOf(spear)
                + ", vanilla roll now " + (spear != null ? spear.m_shared.m_attack.m_spawnOnHitChance : -1f)
                + " (expected (0.25, 0.2), 0); SwordNiedhoggNature immobilize " + WeaponProcs.ImmobilizeOf(nature)
                + ", vanilla status " + ((nature != null ? nature.m_shared.m_attackStatusEffect : null) != null ? nature.m_shared.m_attackStatusEffect.name : AgNone)
                + " (expected (0.2, 0.2), none)");
            Clear(p);
            var iron = Give(p, "SwordIron");
            p.EquipItem(iron, true);
            var boars = Tough(Boars(p, 6, 1.6f, 1f));
            yield return new WaitForSecondsRealtime(ArenaFlat);
            Calm(boars);
            // Two passes. With limit 0 there is only the chain-chance row. With limit 1 a flat
            // Limit row scoped to ChainLightning is added, so the expected struck count goes from
            // 3 to 4.
            foreach (var limit in new[] { 0f, 1f })
            {
                var rows = new List<Mod> { new Mod(Stat.EikthyrChainChance, 1f, false) { Form = Form.Flat } };
                if (limit > 0f)
                    rows.Add(new Mod(Stat.Limit, limit, false) { Form = Form.Flat, Overs = new[] { Subject.ChainLightning } });
                PRows(rows.ToArray());
                yield return new WaitForSecondsRealtime(0.3f);
                // Counters and the second boar's health are read before the attack, so the report
                // holds only this cast's casts, strikes and damage.
                var casts = ChainLightning.Casts;
                var struck = ChainLightning.Struck;
                var hp = boars[1].GetHealth();
                // Emptied so that the casting-hits text printed below comes only from this attack.
                ChainLightning.Last = "";
                Arrange(p, boars);
                Face(p, boars[0]);
                // The StartAttack result is printed, so an attack that never started can be told
                // apart from a proc that did not fire.
                var started = p.StartAttack(null, false);
                yield return new WaitForSecondsRealtime(1.6f);
                Line("  chain, Limit +" + limit + " (started " + started + "): casts +" + (ChainLightning.Casts - casts)
                    + ", enemies struck +" + (ChainLightning.Struck - struck) + " (expected " + (3f + limit)
                    + "); second boar lost " + (hp - boars[1].GetHealth()).ToString("0.#") + " hp; casting hits: " + ChainLightning.Last);
            }
            // Chain boars are removed and the sword is given again, so the immobilize stage starts
            // from a fresh pair of boars.
            Gone(boars);
            Clear(p);
            iron = Give(p, "SwordIron");
            p.EquipItem(iron, true);
            boars = Tough(Boars(p, 2, 1.6f, 1.4f));
            yield return new WaitForSecondsRealtime(ArenaFlat);
            Calm(boars);
            // With longer 1 the row adds 100% increased ailment duration scoped to Immobilize. The
            // expected ttl is 2 x (1 + longer) times the local effect duration, e.g. 2 s and then
            // 4 s when EffectDuration.Local returns 1.
            foreach (var longer in new[] { 0f, 1f })
            {
                var rows = new List<Mod> { new Mod(Stat.ImmobilizeChance, 1f, false) { Form = Form.Flat } };
                if (longer > 0f)
                    rows.Add(new Mod(Stat.AilmentDurationPct, longer, false) { Form = Form.Inc, Overs = new[] { Subject.Immobilize } });
                PRows(rows.ToArray());
                yield return new WaitForSecondsRealtime(0.3f);
                var applied = Immobilize.Applied;
                Place(p, boars, 1.5f);
                Face(p, boars[0]);
                var started = p.StartAttack(null, false);
                yield return new WaitForSecondsRealtime(LumShare);
                // Finds the immobilize effect on the first boar by its hash. When it is absent,
                // the ttl prints as "-".
                var held = boars[0].GetSEMan().GetStatusEffect(Immobilize.Hash);
                Line("  immobilize, duration +" + longer * 100f + "% (started " + started + "): applied +" + (Immobilize.Applied - applied)
                    + ", on boar " + (held != null) + ", ttl " + (held != null ? held.m_ttl.ToString("0.#") : "-")
                    + " s (expected " + 2f * (1f + longer) + " x effect duration " + EffectDuration.Local(0f).ToString("0.##")
                    + "); target state VsImmobilized " + TargetSubjects.Of(boars[0], null).Fits(Subject.VsImmobilized));
            }
            // Death-burst stage. The first attack, while the health is still full, is the one
            // meant to immobilize the first boar; the second attack should then kill it.
            PRows(new[]
            {
                new Mod(Stat.ImmobilizeChance, 1f, false) { Form = Form.Flat },
                new Mod(Stat.ImmobilizeDeathBurst, 1f, false) { Form = Form.Flat }
            });
            yield return new WaitForSecondsRealtime(0.3f);
            Place(p, boars, 1.5f);
            Face(p, boars[0]);
            p.StartAttack(null, false);
            yield return new WaitForSecondsRealtime(ArenaFlat);
            var bursts = Immobilize.Bursts;
            // At 1 hp the next hit should kill the boar, which is what makes the burst count.
            boars[0].SetHealth(1f);
            // Puts the first boar at 1.5 and the second at 4.5 along the player's forward. The
            // Rigidbody's position is set and its velocity zeroed as well as the transform, so
            // physics does not carry the boar back.
            for (var n = 0; n < 2; n++)
            {
                var at = p.transform.position + p.transform.forward * (n == 0 ? 1.5f : 4.5f);
                boars[n].transform.position = at;
                var body = boars[n].GetComponent<Rigidbody>();
                if (body != null)
                {
                    body.position = at;
                    body.linearVelocity = Vector3.zero;
                }
            }
            // Expected drop is about 250 (5% of 5000 as poison), as the report states.
            var before = boars[1].GetHealth();
            Face(p, boars[0]);
            p.StartAttack(null, false);
            yield return new WaitForSecondsRealtime(1.5f);
            Line("  Rootburst: first boar dead " + (boars[0] == null || boars[0].IsDead()) + ", bursts +" + (Immobilize.Bursts - bursts)
                + " (expected 1), second boar hp " + (boars[1] != null ? boars[1].GetHealth().ToString("0") : "-")
                + " before " + before.ToString("0") + " (expected about 250 less: 5% of 5000 as poison, our poison hits directly)");
            Gone(boars);
            // Increased damage of 25% for each elemental ailment counted from the target, with Per
            // 1. With 0 to 3 ailments this should read 0, 0.25, 0.5 and 0.75.
            var perAilment = new Mod(Stat.DamagePct, 0.25f, false)
            {
                Form = Form.Inc,
                Overs = new[] { Subject.VsElementalAilment },
                From = AffixSource.TargetElementalAilments,
                Per = 1f
            };
            PRows(new[] { perAilment });
            yield return new WaitForSecondsRealtime(0.3f);
            var slotted = Subjects.Of(new[] { Subject.VsElementalAilment }).Slotted();
            var stats = Progress.Current.Stats;
            var withAilments = new float[4];
            // Sets the hit's ailment count by hand for 0 through 3 and reads DamagePct against the
            // slotted VsElementalAilment subjects. The array is printed at the end of the test.
            for (var count = 0; count <= 3; count++)
            {
                AffixSources.HitTargetElementalAilments = count;
                withAilments[count] = stats.Get(Stat.DamagePct, slotted);
            }
            // Reset to 0 so that no later stat read sees a leftover ailment count.
            AffixSources.HitTargetElementalAilments = 0;
            // TryGetValue lets a tree without one of these ids print a line instead of throwing.
            foreach (var id in new[] { "own10662", "own12112", "own11618" })
            {
                if (Tree.Nodes.TryGetValue(id, out var node))
                    Line("  tree " + id + " " + node.Name + ": " + string.Join("; ", node.Mods.Select(m => StatText.DescribeMod(m)))
                        + (node.Options == null || node.Options.Count <= 0 ? "" : " | options " + node.Options.Count));
                else
                    Line("  tree " + id + ": not in the loaded tree");
            }
            // The two rows differ only in their item subjects. The helmet-and-body row should fit
            // the body and helmet chips but not the legs.
            var helmetAndBody = new Mod(Stat.ArmorPct, 0.12f, false) { Form = Form.Inc, Overs = new[] { Subject.FromEquipped, Subject.ItemHelmet, Subject.ItemBody } };
            var bodyOnly = new Mod(Stat.ArmorPct, 0.12f, false) { Form = Form.Inc, Overs = new[] { Subject.FromEquipped, Subject.ItemBody } };
            Line("  equipped: \"" + StatText.DescribeMod(bodyOnly) + "\"; \"" + StatText.DescribeMod(helmetAndBody)
                + "\"; upper row fits body " + EquipmentDefences.ChipsOf(EquipSlot.Body).FitsAll(helmetAndBody.Overs)
                + ", helmet " + EquipmentDefences.ChipsOf(EquipSlot.Helmet).FitsAll(helmetAndBody.Overs)
                + ", legs " + EquipmentDefences.ChipsOf(EquipSlot.Legs).FitsAll(helmetAndBody.Overs)
                + " (expected true, true, false)");
            // Fixed seed, so every run rolls the same sequence of helmets.
            var random = new System.Random(5);
            // Tries up to 300 helmets until one rolls local armour. A helmet with none is removed
            // before the next try, and a null from Give ends the loop.
            for (var tries = 0; tries < 300; tries++)
            {
                var helmet = Give(p, "HelmetIron");
                if (helmet == null) break;
                PassiveTree.Loot.LootRoller.Generate(helmet, 120, ItemRarity.Rare, 0f, random, "test", out _);
                var pct = PassiveTree.Loot.GearEvaluator.LocalForm(helmet, Stat.ArmorPct, false);
                var flat = PassiveTree.Loot.GearEvaluator.LocalForm(helmet, Stat.ArmorPct, true)
                    + PassiveTree.Loot.GearEvaluator.LocalForm(helmet, Stat.ArmorFlat, true)
                    + PassiveTree.Loot.GearEvaluator.LocalForm(helmet, Stat.ArmorFlat, false);
                if (pct == 0f && flat == 0f)
                {
                    p.GetInventory().RemoveItem(helmet);
                    continue;
                }
                var baseDefences = EquipmentDefences.Of(helmet, helmet.m_quality, -1f);
                var ownDefences = EquipmentDefences.Own(helmet, helmet.m_quality, -1f);
                // Expected own armour is (base + flat) x (1 + pct), e.g. (20 + 5) x 1.1 = 27.5.
                Line("  helmet own armour: base " + baseDefences.Armour.ToString("0.#") + ", local +" + flat.ToString("0.#")
                    + " and " + (pct * 100f).ToString("0") + "% -> " + ownDefences.Armour.ToString("0.#")
                    + " (expected " + ((baseDefences.Armour + flat) * (1f + pct)).ToString("0.#") + ", tries " + (tries + 1) + ")");
                p.EquipItem(helmet, true);
                PRows(new[]
                {
                    new Mod(Stat.ArmorFlat, 10f, false) { Form = Form.Flat },
                    new Mod(Stat.ArmorPct, 0.5f, false) { Form = Form.Inc }
                });
                yield return new WaitForSecondsRealtime(0.5f);
                var worn = 0f;
                // Only helmet, chest, legs and shoulder items add to the sum; the equipped sword
                // and other item types are skipped.
                foreach (var item in p.GetInventory().GetEquippedItems())
                {
                    var type = item.m_shared.m_itemType;
                    if (type == ItemDrop.ItemData.ItemType.Helmet || type == ItemDrop.ItemData.ItemType.Chest
                        || type == ItemDrop.ItemData.ItemType.Legs || type == ItemDrop.ItemData.ItemType.Shoulder)
                        worn += EquipmentDefences.Local(item, Progress.Current.Stats).Armour;
                }
                var armourFlat = Progress.Current.Stats.Get(Stat.ArmorFlat);
                var armourInc = Progress.Current.Stats.Get(Stat.ArmorPct);
                var armourMore = Progress.Current.Stats.MulOf(Stat.ArmorPct);
                // Rebuilds character armour as (worn + flat) x (1 + increased) x more, e.g. (40 +
                // 10) x 1.5 x 1 = 75, and prints it next to GetBodyArmor.
                Line("  character armour: worn items " + worn.ToString("0.#") + " + flat " + armourFlat.ToString("0.#")
                    + ", x(1+" + armourInc.ToString("0.##") + ")x" + armourMore.ToString("0.##")
                    + " = " + ((worn + armourFlat) * (1f + armourInc) * armourMore).ToString("0.#")
                    + "; game says " + p.GetBodyArmor().ToString("0.#") + " (shown armour may carry the armour-effect knob)");
                // Rows are emptied and the helmet is removed, and the break stops the loop after
                // the first helmet that has armour.
                PRows(Array.Empty<Mod>());
                p.GetInventory().RemoveItem(helmet);
                break;
            }
            Line("  ricochet row: \"" + StatText.DescribeMod(new Mod(Stat.ProjectileBounce, 1f, false) { Form = Form.Flat })
                + "\"; chain row: \"" + StatText.DescribeMod(new Mod(Stat.ProjectileChain, 1f, false) { Form = Form.Flat }) + "\"");
            // Prints the values gathered earlier, after the armour checks, together with the
            // expected percentages.
            Line("  per elemental ailment: \"" + StatText.DescribeMod(perAilment) + "\"; increased damage with 0-3 ailments "
                + string.Join(" / ", withAilments.Select(v => (v * 100f).ToString("0"))) + "% (expected 0 / 25 / 50 / 75)");
            // Ends with empty rows.
            PRows(Array.Empty<Mod>());
        }
    }
}
