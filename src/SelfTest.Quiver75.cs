/*
 * A coroutine self-test for the quiver item. It makes fresh quivers from the ArrowCarapace
 * prototype and checks, in turn, the quiver's affix pool, boss and elemental essences, the
 * enchanting tab, sockets, and then the stats of an equipped quiver with fixed affixes. Every
 * check goes through Ac, and the acBad counter it shares with the rest of the partial class gives
 * the pass or fail summary. ErrStart at the top and ErrStop at the bottom bracket the error
 * capture. Each block removes its own quiver from the player's inventory, so the next block starts
 * from a known inventory.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Loot;
using PassiveTree.RunicCraft;
using UnityEngine;
using ItemData = ItemDrop.ItemData;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// The method is an IEnumerator so it can yield the W waits between setup and the stat
        /// readings. The player is changed throughout: god mode, learned enchants, dust, items
        /// equipped and then removed.
        /// </summary>
        private static IEnumerator Quiver75Step(Player p)
        {
            ErrStart();
            // Reset here so the summary line counts only this step's failures.
            acBad = 0;
            Clear(p);
            Rows([]);
            p.SetGodMode(true);
            yield return W(ArenaBumpsMax);
            // A fixed seed makes every roll in the step repeat from run to run, so a failure can
            // be reproduced.
            var rng = new System.Random(750812);
            var quiver = Proto("ArrowCarapace");
            ItemTags tags = ItemTags.Of(quiver);
            // The pool is every catalog affix whose tag test accepts the quiver's tags. It is
            // reused near the end to check that boss-only stats stay out of random rolls.
            List<LootCatalog.AffixDef> pool = [.. LootCatalog.Affixes.Where(d => d.FitsTags(tags))];
            // Passes only if the pool is not empty and every id starts with "quiver." or is
            // gear.potential. The message lists the non-quiver ids, so gear.potential appears in
            // it even on a pass.
            Ac(pool.Count > 0 && pool.All(d => d.Id.StartsWith("quiver.", StringComparison.Ordinal) || d.Id == "gear.potential"),
                "the quiver's pool is its own: " + string.Join(AgComma, pool.Where(d => !d.Id.StartsWith("quiver.", StringComparison.Ordinal)).Select(d => d.Id)));
            string[] quiverRows = ["quiver.added-pierce", "quiver.added-fire", "quiver.added-frost", "quiver.added-lightning", "quiver.added-poison", "quiver.added-spirit", "quiver.damagepct-elemental", "quiver.draw-reload", "quiver.max-health"];
            foreach (var id in quiverRows)
                Ac(pool.Any(d => d.Id == id), id + " rolls on a quiver");
            var defence = new HashSet<string> { "quiver.max-health", "quiver.fire-resist", "quiver.frost-resist", "quiver.lightning-resist", "quiver.poison-resist" };
            // Gives the defence rows' share of the total pool weight. For example, 30 out of 100
            // gives 0.3 and passes. Mathf.Max(1, …) prevents a division by zero when the pool has
            // no weight. Weight is given the seeded rng, so both sums draw from the shared
            // sequence.
            float defWeight = pool.Where(d => defence.Contains(d.Id)).Sum(d => Weight(d, rng)) / Mathf.Max(1f, pool.Sum(d => Weight(d, rng)));
            Ac(defWeight <= 0.5f, $"defence is {defWeight:P0} of the quiver's pool weight");
            foreach (var (family, _) in BossEssences.Families)
            {
                // Each boss family must have exactly one affix that names the family and lists
                // "quiver" in AllowAll. Its tiers must be exactly T2, T4, T6, T8, and
                // SequenceEqual also checks their order.
                var rows = LootCatalog.Affixes.Where(d => d.BossEssence == family && Array.IndexOf(d.AllowAll, "quiver") >= 0).ToList();
                Ac(rows.Count == 1 && rows[0].Tiers.Select(t => t.Id).SequenceEqual(new[] { "T2", "T4", "T6", "T8" }), $"{family}: one quiver row, T2/T4/T6/T8 ({rows.Count})");
                ItemData q = Proto("ArrowCarapace");
                // If the prototype is null, the family keeps only the row-count check above.
                if (q == null)
                    continue;
                bool attached = BossEssences.Apply(family, q, rng, out string reason);
                // On a refusal this logs what is needed to find the cause: the parsed family and
                // stage, the stage's tiers, and the pool size. The pool size is -1 when the family
                // has no pool entry, and "" stands in for a null family in the lookup. Each row
                // prints as id:weight, with "s" added for a special tier, e.g. T4:10s.
                if (!attached)
                {
                    BossEssences.Parse(family, out string f, out var st);
                    Line($"    {family}: parsed {f} {st}, tiers {string.Join("/", BossEssences.Tiers(st))}, pool {(BossEssences.Pools.TryGetValue(f ?? "", out var pool2) ? pool2.Count : -1)}");
                    foreach (var r in rows)
                        Line($"    {r.Id}: fits {r.FitsTags(ItemTags.Of(q))}, tiers {string.Join(",", r.Tiers.Select(t => t.Id + ":" + t.Weight + (t.Special ? "s" : "")))}, place {r.Place}, multi {r.MultipleConditions}");
                }
                GearEnvelope env = GearEnvelope.Of(q);
                // Passes only if Apply succeeded and the envelope now holds an affix whose Def is
                // one of the rows found above.
                Ac(attached && env != null && env.Affixes.Any(a => rows.Any(r => r.Id == a.Def)), family + " on a quiver: " + (attached ? env.Affixes.Last().Def : reason));
                p.GetInventory().RemoveItem(q);
            }
            foreach (var e in ElementalEssences.All)
            {
                ItemData q = Proto("ArrowCarapace");
                if (q == null)
                    continue;
                // Each elemental essence is applied at the Raging stage. The newest affix must be
                // a "quiver." row, which shows the essence resolved to the quiver's own rows.
                bool added = LootRoller.AddEssence(q, e.Family, BossEssences.Stage.Raging, rng, out string eReason);
                GearEnvelope.Affix last = GearEnvelope.Of(q)?.Affixes.LastOrDefault();
                Ac(added && last != null && last.Def.StartsWith("quiver.", StringComparison.Ordinal), e.Family + " essence on a quiver: " + (added ? last.Def + " " + last.Tier : eReason));
                p.GetInventory().RemoveItem(q);
            }
            // Enchants are learned and 999 of each dust is added, so a refusal below comes from
            // the tab and fit rules rather than from missing recipes or cost.
            Enchants.LearnAll(p);
            p.GetInventory().AddItem("PT_AzuriteDust", 999, 1, 0, 0, "", false, false);
            p.GetInventory().AddItem("PT_DivineAzuriteDust", 999, 1, 0, 0, "", false, false);
            {
                ItemData q = Proto("ArrowCarapace");
                Enchants.Tab t = Enchants.TabOf(q);
                Ac(t != null && t.Id == "quiver", "a quiver opens the quiver tab: " + t?.Id);
                var listed = Enchants.Rows.Where(r => Enchants.OnTab(r, t, q)).ToList();
                Ac(listed.Count > 0 && listed.All(r => r.Def.FitsTags(ItemTags.Of(q))), $"the quiver tab lists {listed.Count} rows, all of the quiver");
                // A boss row is one with a non-null Boss and an id containing ".quiver-", like the
                // essence ids used further down.
                Ac(listed.Any(r => r.Id == "quiver.added-fire") && listed.Any(r => r.Boss != null && r.Id.Contains(".quiver-")), "the tab has the quiver's own rows and boss rows");
                Enchants.Tab chest = Enchants.Tabs.First(t2 => t2.Id == "chest");
                Enchants.Row gear = Enchants.Rows.FirstOrDefault(r => r.Id == "gear.max-health");
                // Three conditions: Why gives a reason against gear.max-health on the quiver, the
                // row is not on the quiver's tab, and it does appear on the chest tab when no item
                // is given.
                Ac(gear != null && Enchants.Why(p, q, gear, 0) != null && !Enchants.OnTab(gear, Enchants.TabOf(q), q) && Enchants.OnTab(gear, chest, null),
                    "a chest row does not land on a quiver: " + (gear != null ? Enchants.Why(p, q, gear, 0) : "no row"));
                Enchants.Row fire = Enchants.RowOf("quiver.added-fire");
                bool kept = Enchants.Apply(p, q, fire, 0, rng, out string eKept);
                Ac(kept && Enchants.Of(q).HasValue, "enchant the quiver with added fire: " + (kept ? "done" : eKept));
                p.GetInventory().RemoveItem(q);
            }
            {
                ItemData q = Proto("ArrowCarapace");
                // A saved socket string is written first. The socket readers must then report no
                // sockets while the raw value stays untouched.
                q.m_customData["pt.sockets"] = "rr";
                Ac(!ItemSockets.CanHave(q) && ItemSockets.Kinds(q) == "" && ItemSockets.Count(q) == 0
                    && q.m_customData["pt.sockets"] == "rr",
                    "a quiver has no sockets; saved ones stay in its data unseen");
                string why = RuneActions.WhyNot("PT_RunicPunch", q);
                // The expected text goes through L.Id with its fallback, so the check holds in any
                // language that WhyNot also uses.
                Ac(!RuneActions.CanTarget("PT_RunicPunch", q) && why == L.Id("runic.why.sockets", "This item cannot have sockets"),
                    "the punch refuses a quiver: " + why);
                // One roll with seed 1, then 200 with the shared rng. Afterwards the data must
                // still be exactly "rr", meaning rolling neither adds nor overwrites.
                ItemSockets.Roll(q, new System.Random(1));
                for (int i = 0; i < 200; i++)
                    ItemSockets.Roll(q, rng);
                Ac(q.m_customData["pt.sockets"] == "rr", "a drop never rolls sockets on a quiver");
                p.GetInventory().RemoveItem(q);
            }
            {
                // Holds the player's stats before the quiver is equipped; it is only used in the
                // draw and reload log line.
                StatSet bare = new();
                ItemData q = Proto("ArrowCarapace");
                GearEnvelope env = GearEnvelope.Of(q);
                ItemTags quiverTags = ItemTags.Of(q);
                // Fixed ids and tiers are rematerialized straight into the envelope instead of
                // being rolled, so every stat check below has a known source.
                foreach (var (id, tier) in new (string, string)[] { ("quiver.added-fire", "T5"), ("quiver.draw-reload", "T5"),
                    ("essence.bonemass.quiver-poison-build", "T4"), ("quiver.ammo-save", "T5"),
                    ("essence.eikthyr.quiver-instant-reload", "T8"), ("essence.kall.quiver-ricochet-chance", "T8"),
                    ("essence.reflection.quiver-extra-projectile-chance", "T8") })
                {
                    LootCatalog.AffixDef def = LootCatalog.Find(id);
                    // A missing id records a failure and the loop goes on, so the other stat
                    // checks still run.
                    if (def == null)
                        Ac(false, id + " missing");
                    else
                        env.Affixes.Add(LootRoller.Rematerialize(def, def.Tier(tier), quiverTags, rng));
                }
                // Write saves the envelope onto the item. Invalidate follows it so the evaluator
                // reads the new affixes rather than an earlier set.
                env.Write(q);
                ItemAffixes.Invalidate(q);

                GearEvaluator.AddStats(bare, p);
                p.EquipItem(q, true);
                // The half-second wait comes between equipping and summing stats.
                yield return W(0.5f);

                StatSet s = new StatSet();
                GearEvaluator.AddStats(s, p);
                float added = DamageModel.ShotFlat(s, Subject.Fire, Subject.Bows);
                float crossbow = DamageModel.ShotFlat(s, Subject.Fire, Subject.Crossbows);
                float onWeapons = s.Flat(Stat.DamagePct, Subjects.Of(Subject.Fire, Subject.Staves));
                float other = DamageModel.ShotFlat(s, Subject.Fire, Subject.None);
                // Added fire must be equal for bow and crossbow shots, and zero both as staff
                // damage percent and for shots with no weapon subject.
                Ac(added > 0 && Mathf.Approximately(added, crossbow) && onWeapons == 0 && other == 0,
                    $"added fire: bow {added}, crossbow {crossbow}, staff {onWeapons}, other {other}");
                float bowPoison = s.Get(Stat.AilmentBuildPct, Subjects.Of(Subject.Poisoning, Subject.Bows));
                float crossbowPoison = s.Get(Stat.AilmentBuildPct, Subjects.Of(Subject.Poisoning, Subject.Crossbows));
                float swordPoison = s.Get(Stat.AilmentBuildPct, Subjects.Of(Subject.Poisoning, Subject.Swords));
                Ac(bowPoison > 0 && Mathf.Approximately(bowPoison, crossbowPoison) && swordPoison == 0,
                    $"Bonemass's poison build-up: bow {bowPoison:0.###}, crossbow {crossbowPoison:0.###}, sword {swordPoison:0.###}");

                ItemData built = GiveRaw(p, "CrossbowArbalest");
                ItemData iluna = GiveRaw(p, "BowHuntsman");
                // Raises a local reload-start event before the instant-action readings. Below, the
                // crossbow must reach 0.38 and the bow must stay at 0.
                EventNet.Local(Trigger.ReloadStart, true, Subject.None, 0);
                float onBuilt = Number(Stat.InstantActionChance, Broaden(built));
                float onIluna = Number(Stat.InstantActionChance, Broaden(iluna));
                p.GetInventory().RemoveItem(built);
                p.GetInventory().RemoveItem(iluna);
                Ac(onBuilt >= .38f && onIluna == 0, $"Eikthyr's instant reload: crossbow {onBuilt:0.###}, bow {onIluna:0.###}");

                float ricochet = Number(Stat.ProjectileBounceChance, WeaponKind.Bows);
                float ricochetBuilt = Number(Stat.ProjectileBounceChance, WeaponKind.Crossbows);
                float ricochetStaff = Number(Stat.ProjectileBounceChance, WeaponKind.ElementalMagic);
                // The ricochet must be at least 0.42 and the same for bow and crossbow, and zero
                // for elemental magic.
                Ac(ricochet >= .42f && Mathf.Approximately(ricochet, ricochetBuilt) && ricochetStaff == 0,
                    $"Kall's ricochet: bow {ricochet:0.###}, crossbow {ricochetBuilt:0.###}, staff {ricochetStaff:0.###}");

                float extra = Number(Stat.AdditionalProjectileChance, WeaponKind.Bows);
                float extraBuilt = Number(Stat.AdditionalProjectileChance, WeaponKind.Crossbows);
                float extraStaff = Number(Stat.AdditionalProjectileChance, WeaponKind.ElementalMagic);
                // The extra-projectile chance follows the same pattern with a floor of 0.28.
                Ac(extra >= .28f && Mathf.Approximately(extra, extraBuilt) && extraStaff == 0,
                    $"the Reflection's additional projectile: bow {extra:0.###}, crossbow {extraBuilt:0.###}, staff {extraStaff:0.###}");
                Stat[] once =
                [
                    Stat.InstantActionChance,
                    Stat.ProjectileBounceChance,
                    Stat.AdditionalProjectileChance
                ];
                // None of the three shot stats may come from a boss row in the random pool; they
                // reach the quiver only through the essence rows added above.
                Ac(!pool.Any(d => d.Boss != null && d.Stats.Any(c => once.Contains(c.Stat))), "the boss-only shots are not in the quiver's pool");

                float draw = Number(Stat.DrawSpeedPct, Subjects.Of(Subject.Draw, Subject.Bows));
                float reload = Number(Stat.ReloadSpeedPct, Subjects.Of(Subject.Crossbows));
                // Logs the values without the quiver for comparison only; nothing is checked here.
                Line($"    reload without the quiver {bare.Get(Stat.ReloadSpeedPct, Subjects.Of(Subject.Crossbows)):0.###}, draw {bare.Get(Stat.DrawSpeedPct, Subjects.Of(Subject.Draw, Subject.Bows)):0.###}");
                // Draw speed for bows and reload speed for crossbows must be one number, since
                // quiver.draw-reload feeds both.
                Ac(draw > 0 && Mathf.Approximately(draw, reload), $"draw and reload one number: draw {draw:0.###}, reload {reload:0.###}");
                float refundBow = s.Get(Stat.RefundChance, Subjects.Of(Subject.Shooting, Subject.Bows));
                float refundBuilt = s.Get(Stat.RefundChance, Subjects.Of(Subject.Shooting, Subject.Crossbows));
                // The ammo-save chance must be positive and equal for arrows and bolts.
                Ac(refundBow > 0 && Mathf.Approximately(refundBow, refundBuilt), $"chance not to spend the shot: arrow {refundBow:0.###}, bolt {refundBuilt:0.###}");

                p.UnequipItem(q, true);
                p.GetInventory().RemoveItem(q);
            }
            // The same clearing as at the start, so the next step finds an empty state.
            Clear(p);
            Rows([]);
            yield return W(0.1f);
            Line("  quiver75: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }
    }
}
