/*
 * Runs two coroutine self-tests of item corruption against a Player, advanced step by step by
 * whoever iterates the returned IEnumerator. Corrupt1021 seeds one System.Random, gives items,
 * rolls or corrupts them through LootRoller and fqb, and passes each pass/fail condition with a
 * message and its closure state to fpy. It then samples outcome shares over 4000 clones and checks
 * the Trail of the First Antler jewel pool. Corrupt drives each outcome and implicit through fpx,
 * samples 2000 clones, calls Shot on tooltips under a temporary Harmony prefix, plays the destroy
 * effect and checks corrupted creature drops. Both bracket their work with ErrStart/ErrStop and
 * print ctx.bad as the summary.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Closure state of the local checks below, as the decompiler split them out.
        private class ahb { public int bad; public System.Random rng; }
        /// <summary>
        /// Holds the outcome tally for the share sampling so it can be passed by ref to fqc; each
        /// key exists only once its outcome has occurred at least once.
        /// </summary>
        private class ahc { public System.Collections.Generic.Dictionary<PassiveTree.ItemCorruption.Outcome, int> counts; }
        /// <summary>
        /// Checks fill, transform and outcome shares after seeded loot rolls, then checks that the
        /// Antler jewel pool holds the endurance threshold line and that it can be rolled; the
        /// checks pass ctx by ref, and ctx.bad is read at the end.
        /// </summary>
        public static IEnumerator Corrupt1021(Player p)
        {
            ahb ctx = new ahb();
            ErrStart();
            ctx.bad = 0;
            // A fixed seed makes every roll and corruption below repeat the same way across runs,
            // which the share tolerances further down depend on.
            ctx.rng = new System.Random(1488);
            Clear(p);
            yield return W(0.3f);

            // Fill always completes the magic -> rare shape, and a filled item is still corruptible
            ItemDrop.ItemData sword = Give(p, "SwordIron");
            // Rolls the sword as magic at level 150 so the fill below starts from an item with
            // room left for more affixes.
            PassiveTree.Loot.LootRoller.Generate(sword, 150, ItemRarity.Magic, 0f, ctx.rng, "selftest", out string note);
            // The affix count is taken before corrupting so the check can require that fill added
            // at least one.
            int fbefore = fpz(sword);
            ItemRarity fr = Rarity.Of(sword);
            ItemCorruption.Outcome fo = fqb(sword, ItemCorruption.Outcome.Fill, ref ctx);
            GearEnvelope fe = GearEnvelope.Of(sword);
            // With no envelope both counts fall to 0, which passes the cap tests, so the rarity
            // and count checks carry the weight there.
            int fpre = fe?.Count(LootCatalog.Place.Prefix) ?? 0;
            int fsuf = fe?.Count(LootCatalog.Place.Suffix) ?? 0;
            // Both affix-cap tests mean "within the cap"; one is written as a negated
            // greater-than, but both accept a count equal to the limit.
            fpy(fo == ItemCorruption.Outcome.Fill && Rarity.Of(sword) == ItemRarity.Rare && fpz(sword) > fbefore
                && ItemCorruption.Is(sword) && fpre <= LootCatalog.MaxPrefixes && !(fsuf > LootCatalog.MaxSuffixes),
                string.Format("t1488 fill: {0} with {1} affixes -> {2} with {3} ({4} prefixes / {5} suffixes of {6}/{7}), outcome {8}, corrupted {9}",
                    fr, fbefore, Rarity.Of(sword), fpz(sword), fpre, fsuf, LootCatalog.MaxPrefixes, LootCatalog.MaxSuffixes, fo, ItemCorruption.Is(sword)), ref ctx);

            // A unique keeps its fixed rolls: fill fails, properties change applies
            ItemDrop.ItemData belt = Give(p, "PT_BeltHelsTribute");
            // When Give returns null the outcome falls back to enum value 0, and the check then
            // fails through belt != null.
            ItemCorruption.Outcome bo = belt != null ? fqb(belt, ItemCorruption.Outcome.Fill, ref ctx) : 0;
            fpy(belt != null && bo == ItemCorruption.Outcome.Reshape && Rarity.Of(belt) == ItemRarity.Unique,
                string.Format("t1488 fill on a unique belt falls back to «properties change»: outcome {0}, rarity {1}", bo, belt != null ? Rarity.Of(belt).ToString() : "-"), ref ctx);

            // Jewel: the line is redrawn from the pool, end to end, and can come out a unique
            ItemDrop.ItemData jewel = Give(p, "PT_Jewel_TrailOfTheFirstAntler");
            // The line is read before transforming so the check can require it to differ
            // afterwards.
            string jline = fqa(jewel);
            ItemCorruption.Outcome jo = jewel != null ? fqb(jewel, ItemCorruption.Outcome.Transform, ref ctx) : 0;
            fpy(jewel != null && jo == ItemCorruption.Outcome.Transform && fqa(jewel) != jline && Jewels.Is(jewel)
                && Rarity.Of(jewel) == ItemRarity.Unique && LootAffixes.Rolled_(jewel) && ItemCorruption.Is(jewel),
                string.Format("t1488 transform unique jewel: {0} -> {1} ({2}), jewel {3}, unique {4}, rolled {5}, outcome {6}",
                    jline, fqa(jewel), ItemCorruption.LastDetail, Jewels.Is(jewel), Rarity.Of(jewel), LootAffixes.Rolled_(jewel), jo), ref ctx);

            // Belt: a unique of its kind (never another variation of the belt type)
            ItemDrop.ItemData beltU = Give(p, "PT_BeltHelsTribute");
            string beltLine = fqa(beltU);
            // The item type is captured before the transform because the check requires the new
            // unique to keep that same kind.
            ItemDrop.ItemData.ItemType? beltType = beltU?.m_shared?.m_itemType;
            ItemCorruption.Outcome beltOut = beltU != null ? fqb(beltU, ItemCorruption.Outcome.Transform, ref ctx) : 0;
            bool beltTransform = beltU != null && beltOut == ItemCorruption.Outcome.Transform
                && fqa(beltU) != beltLine && beltU.m_shared.m_itemType == beltType && Rarity.Of(beltU) == ItemRarity.Unique;
            fpy(beltTransform,
                string.Format("t1488 transform unique belt: {0} -> {1}, same kind {2}, outcome {3}",
                    beltLine, fqa(beltU), beltU != null && beltU.m_shared.m_itemType == beltType, beltOut), ref ctx);

            // Rare melee sword: fresh affixes by rolling value (the base type is the same sword)
            ItemDrop.ItemData blade = Give(p, "SwordIron");
            PassiveTree.Loot.LootRoller.Generate(blade, 150, ItemRarity.Rare, 0f, ctx.rng, "selftest", out note);
            // Before and after, the affixes are flattened to a "Def:Tier" list joined by commas;
            // the check needs these strings to differ while the base name stays SwordIron.
            string eqs = string.Join(",", GearEnvelope.Of(blade).Affixes.Select(a => a.Def + ":" + a.Tier).ToArray());
            ItemCorruption.Outcome tof = fqb(blade, ItemCorruption.Outcome.Transform, ref ctx);
            // If the item has no envelope after transforming, an empty list yields an empty string
            // here.
            string aftts = string.Join(",", (GearEnvelope.Of(blade)?.Affixes ?? new System.Collections.Generic.List<GearEnvelope.Affix>())
                .Select(a => a.Def + ":" + a.Tier).ToArray());
            fpy(tof == ItemCorruption.Outcome.Transform && fqa(blade) == "SwordIron" && eqs != aftts && fpz(blade) > 0,
                string.Format("t1488 transform rare sword: base {0}, {1}  ->  {2}, outcome {3}",
                    fqa(blade), eqs, aftts, tof), ref ctx);

            // Shares
            ahc bx = new ahc();
            bx.counts = new Dictionary<ItemCorruption.Outcome, int>();
            ItemDrop.ItemData pool = Give(p, "SwordIron");
            PassiveTree.Loot.LootRoller.Generate(pool, 150, ItemRarity.Rare, 0f, ctx.rng, "selftest", out note);
            for (int i = 0; i < 4000; i++)
            {
                // Each trial corrupts a clone given its own custom-data dictionary built from
                // pool's entries, so every trial starts from pool's state.
                ItemDrop.ItemData probe = pool.Clone();
                probe.m_customData = new Dictionary<string, string>(pool.m_customData);
                ItemCorruption.Outcome o = ItemCorruption.Corrupt(probe, ctx.rng, true);
                // Stores the existing count, or 0 on first sight, before incrementing; an outcome
                // seen for the first time ends at 1.
                bx.counts[o] = bx.counts.TryGetValue(o, out int c) ? c : 0;
                bx.counts[o]++;
            }
            // Shares are count × 100 / 4000, so 680 fills print as 17%; they are listed most
            // frequent first.
            Line("  t1488 outcome shares over 4000: " + string.Join(AgComma, bx.counts.OrderByDescending(kv => kv.Value)
                .Select(kv => kv.Key + " " + (kv.Value * 100f / 4000f).ToString("0.#") + "%").ToArray()));
            // fqc's values must fall within 3 of 17 for fill and within 2 of 5 for transform and
            // destroy; for example fill passes for 15 but not for 20.
            fpy(Mathf.Abs(fqc(ItemCorruption.Outcome.Fill, ref bx) - 17f) < 3 && Mathf.Abs(fqc(ItemCorruption.Outcome.Transform, ref bx) - 5f) < 2
                && Mathf.Abs(fqc(ItemCorruption.Outcome.Destroy, ref bx) - 5f) < 2,
                string.Format("t1488 fill {0:0.#}% (17), transform {1:0.#}% (5), destroy {2:0.#}% (5)",
                    fqc(ItemCorruption.Outcome.Fill, ref bx), fqc(ItemCorruption.Outcome.Transform, ref bx), fqc(ItemCorruption.Outcome.Destroy, ref bx)), ref ctx);
            ((Humanoid)p).GetInventory().RemoveItem(pool);

            // t1492: the jewel pool holds the endurance threshold line
            UniqueItems.Def jd = UniqueItems.Find("PT_Jewel_TrailOfTheFirstAntler");
            // Any missing link in this chain (no def, no "jewel.path-stat" line, or no pool entry
            // whose Ref starts with the stat id plus "|") leaves je null and fails the check.
            UniqueItems.Line jl = jd?.Lines.FirstOrDefault(l => l.Affix == "jewel.path-stat");
            UniqueItems.PoolEntry je = jl?.Pool.FirstOrDefault(x => x.Ref.StartsWith(Stat.SteadfastThresholdFlat + "|"));
            fpy(je != null, string.Format("t1492 Trail of the First Antler pool has the endurance threshold: {0} (pool of {1})",
                je != null ? je.Min + "-" + je.Max + " per passive" : "no", jl?.Pool.Count ?? 0), ref ctx);
            // Roll fresh jewels until one rolls it
            string roll = null;
            // Up to 300 fresh jewels are tried; the loop ends early once a roll is found or when
            // Give returns null.
            for (int t = 0; t < 300 && roll is null; t++)
            {
                ItemDrop.ItemData jw = Give(p, "PT_Jewel_TrailOfTheFirstAntler");
                if (jw == null) break;
                // Each jewel is rolled explicitly before its rolled lines are searched for a Ref
                // with the threshold prefix.
                LootAffixes.EnsureRolled(jw, false);
                LootAffixes.Rolled r = LootAffixes.Of(jw).FirstOrDefault(x => x.Ref != null && x.Ref.StartsWith(Stat.SteadfastThresholdFlat + "|"));
                // A matching roll with no entry in LootAffixes.Find is recorded as "?", which
                // still counts as found for the check below.
                if (r != null) roll = LootAffixes.Find(r.Id) != null ? r.Value.ToString("0.##") : "?";
                ((Humanoid)p).GetInventory().RemoveItem(jw);
            }
            fpy(roll != null, "t1492 an Antler rolled the endurance threshold within 300: value " + (roll ?? "-"), ref ctx);

            Clear(p);
            // ctx.bad started at 0, so any non-zero value printed here is the problem count from
            // the checks above.
            Line("  corrupt1021: " + (ctx.bad == 0 ? "OK" : ctx.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        /// <summary>
        /// Forces each corruption outcome and implicit onto fresh swords and checks the result,
        /// samples outcome shares, calls Shot on tooltips and the destroy effect, and checks that a
        /// corrupted kill drops only corrupted gear.
        /// </summary>
        public static IEnumerator Corrupt(Player p)
        {
            aha ctx = new aha();
            ctx.p = p;
            SelfTest.ErrStart();
            ctx.bad = 0;
            // A seeded generator keeps the forced corruptions and the 2000-trial sample
            // repeatable.
            ctx.rng = new System.Random(1351);
            Clear(ctx.p);
            yield return W(0.3f);

            // Each effect
            ItemDrop.ItemData plain = fpv("SwordIron", ref ctx);
            // fpw's string before and after is what the checks compare: "nothing" must leave it
            // equal, "properties change" must alter it.
            string was = fpw(plain);
            SelfTest.fpx(plain, ItemCorruption.Outcome.Nothing, ItemCorruption.Imp.None);
            fpu(ItemCorruption.Is(plain) && fpw(plain) == was, string.Format("nothing: corrupted {0}, affixes unchanged {1}", ItemCorruption.Is(plain), fpw(plain) == was), ref ctx);
            ItemDrop.ItemData twist = fpv("SwordIron", ref ctx);
            string was2 = fpw(twist);
            SelfTest.fpx(twist, ItemCorruption.Outcome.Reshape, ItemCorruption.Imp.None);
            fpu(ItemCorruption.Is(twist) && fpw(twist) != was2, "properties change: " + was2 + "  ->  " + fpw(twist), ref ctx);
            ItemDrop.ItemData tiered = fpv("SwordIron", ref ctx);
            string was3 = fpw(tiered);
            SelfTest.fpx(tiered, ItemCorruption.Outcome.Tiers, ItemCorruption.Imp.None);
            fpu(ItemCorruption.Is(tiered), "tiers " + ItemCorruption.LastDetail + ": " + was3 + "  ->  " + fpw(tiered), ref ctx);

            // The implicits: Quality adds +1 quality and raises damage because it scales the rolls
            List<ItemDrop.ItemData> shots = new List<ItemDrop.ItemData>();
            ItemDrop.ItemData ball = fpv("SwordIron", ref ctx);
            // The quality bonus and total damage are read first; the check needs the bonus to be
            // exactly one higher and the damage to be strictly higher.
            int q0 = PassiveTree.Loot.ItemQuality.Bonus(ball);
            HitData.DamageTypes dt = ball.GetDamage();
            float dm0 = dt.GetTotalDamage();
            SelfTest.fpx(ball, ItemCorruption.Outcome.Implicit, ItemCorruption.Imp.Quality);
            fpu(PassiveTree.Loot.ItemQuality.Bonus(ball) == q0 + 1 && ((dt = ball.GetDamage()).GetTotalDamage()) > dm0,
                string.Format("implicit quality: bonus {0} -> {1}, damage {2:0.#} -> {3:0.#}", q0, PassiveTree.Loot.ItemQuality.Bonus(ball), dm0, (dt = ball.GetDamage()).GetTotalDamage()), ref ctx);
            // Items whose implicits are checked go into shots, and each gets a tooltip screenshot
            // later in the same order.
            shots.Add(ball);

            // One socket
            ItemDrop.ItemData sock = fpv("SwordIron", ref ctx);
            int s0 = PassiveTree.Loot.ItemSockets.Count(sock);
            SelfTest.fpx(sock, ItemCorruption.Outcome.Implicit, ItemCorruption.Imp.Socket);
            // The corrupted socket must raise the count by one and report a maximum of 4.
            fpu(PassiveTree.Loot.ItemSockets.Count(sock) == s0 + 1 && PassiveTree.Loot.ItemSockets.MaxOf(sock) == 4,
                string.Format("implicit socket: sockets {0} -> {1}, max {2}", s0, PassiveTree.Loot.ItemSockets.Count(sock), PassiveTree.Loot.ItemSockets.MaxOf(sock)), ref ctx);
            shots.Add(sock);
            // Fill it up: there is room for four sockets
            while (PassiveTree.Loot.ItemSockets.Add(sock, 'r')) { }
            fpu(PassiveTree.Loot.ItemSockets.Count(sock) == 4, string.Format("implicit socket: room for {0} sockets (expected 4)", PassiveTree.Loot.ItemSockets.Count(sock)), ref ctx);

            // 25% better affixes
            ItemDrop.ItemData aff = fpv("SwordIron", ref ctx);
            string was4 = fpw(aff);
            SelfTest.fpx(aff, ItemCorruption.Outcome.Implicit, ItemCorruption.Imp.Affixes);
            fpu(fpw(aff) != was4, "implicit affixes +25%: " + was4 + "  ->  " + fpw(aff), ref ctx);
            shots.Add(aff);

            // 25% stronger sigils
            ItemDrop.ItemData sigil = fpv("SwordIron", ref ctx);
            SelfTest.fpx(sigil, ItemCorruption.Outcome.Implicit, ItemCorruption.Imp.Sigils);
            // The sigil multiplier is compared to 1.25 within 0.001 to absorb float rounding.
            fpu(Mathf.Abs(ItemCorruption.SigilMult(sigil) - 1.25f) < 0.001f, string.Format("implicit sigils: multiplier {0:0.##}", ItemCorruption.SigilMult(sigil)), ref ctx);
            shots.Add(sigil);

            // A belt's base implicits, and whether the corrupted implicit replaces them
            ItemDrop.ItemData belt = SelfTest.Give(ctx.p, Belts.All.First().Id);
            Implicits.Of(belt);
            int baseRows = Implicits.Rows(belt).Count;
            // Forced and ForcedImp pin this one corruption to the Quality implicit so the belt's
            // replace-or-keep behaviour can be logged.
            ItemCorruption.Forced = ItemCorruption.Outcome.Implicit;
            ItemCorruption.ForcedImp = ItemCorruption.Imp.Quality;
            ItemCorruption.Corrupt(belt, ctx.rng, true);
            // The belt result is only printed, not checked, so it never adds to ctx.bad.
            bool overwrote = ItemCorruption.Overwrites(belt);
            SelfTest.Line(string.Format("  belt: base implicits {0} -> {1}, replaced {2}, corrupted line «{3}»",
                baseRows, Implicits.Rows(belt).Count, overwrote, ItemCorruption.ImplicitLine(belt)));
            shots.Add(belt);

            // Shares
            Dictionary<ItemCorruption.Outcome, int> counts = new Dictionary<ItemCorruption.Outcome, int>();
            ItemDrop.ItemData pool = fpv("SwordIron", ref ctx);
            for (int i = 0; i < 2000; i++)
            {
                ItemDrop.ItemData probe = pool.Clone();
                probe.m_customData = new Dictionary<string, string>(pool.m_customData);
                ItemCorruption.Outcome o = ItemCorruption.Corrupt(probe, ctx.rng, true);
                counts[o] = counts.TryGetValue(o, out int c) ? c : 0;
                counts[o]++;
            }
            // With 2000 trials, count / 20 gives the percent, so 400 hits print as 20%; there are
            // no tolerance checks here.
            Line("  outcome shares over 2000: " + string.Join(AgComma, counts.OrderByDescending(kv => kv.Value).Select(kv => kv.Key + " " + (kv.Value / 20f).ToString("0.#") + "%").ToArray()));
            ((Humanoid)ctx.p).GetInventory().RemoveItem(pool);

            // The fan of fresh items hovering with the props open
            InventoryGui.instance?.Show(null, 1);
            yield return W(1f);
            InventoryGrid grid = InventoryGui.instance != null ? InventoryGui.instance.m_playerGrid : null;
            // Keep the fan on screen for the shots, and freeze it open under the cursor
            Harmony patch = new Harmony("pov.selftest.corrupt");
            // The patch sits in its own try/catch because C# forbids yield inside a try that has a
            // catch; a failed patch is logged and the shots still run.
            try
            {
                patch.Patch(
                    AccessTools.Method(typeof(UITooltip), "LateUpdate"),
                    prefix: new HarmonyMethod(typeof(SelfTest), nameof(SgFreezeTip)));
                SelfTest.sgFreeze = true;
            }
            catch (Exception ex)
            {
                SelfTest.Line("  ! patch: " + ex.Message);
            }

            // The finally clears the freeze, hides the tooltip and removes this Harmony instance's
            // patches even when iteration stops early.
            try
            {
                yield return Shot("corrupt-bag", 0.4f);
                int i0 = 0;
                foreach (ItemDrop.ItemData item in shots)
                {
                    // Each item's tooltip is shown before its screenshot, and the index gives each
                    // file a distinct name.
                    yield return SgShow(grid, item);
                    yield return Shot("corrupt-tip-" + (i0++), 0.4f);
                }
            }
            finally
            {
                SelfTest.sgFreeze = false;
                UITooltip.HideTooltip();
                patch.UnpatchSelf();
            }

            // Destroy: the burst then removes it
            ItemDrop.ItemData doomed = fpv("SwordBronze", ref ctx);
            yield return W(0.5f);
            SelfTest.fpx(doomed, ItemCorruption.Outcome.Destroy, ItemCorruption.Imp.None);
            // The burst counter is read before Shatter so the check can require it to have risen.
            int b0 = PassiveTree.UI.CorruptionFx.Bursts;
            PassiveTree.UI.CorruptionFx.Shatter(grid, doomed);
            // Whether the item is gone from the inventory is checked right after Shatter, before
            // the frames that follow.
            bool gone = !((Humanoid)ctx.p).GetInventory().ContainsItem(doomed);
            yield return Shot("corrupt-crack", 0.3f);
            yield return Shot("corrupt-burst", 0.45f);
            yield return W(0.6f);
            // The destroyed item must also no longer report as corrupted.
            fpu(gone && PassiveTree.UI.CorruptionFx.Bursts > b0 && !ItemCorruption.Is(doomed),
                string.Format("destroy: removed {0}, burst played {1}", gone, PassiveTree.UI.CorruptionFx.Bursts > b0), ref ctx);
            doomed = null;
            InventoryGui.instance?.Hide();
            yield return W(0.3f);

            // A corrupted kill: every piece of gear it drops comes out corrupted
            LootDrops.Context shctx = new LootDrops.Context
            {
                Source = "creature", EventId = "selftest-mist", Pos = ctx.p.transform.position, Level = 150, Gate = ctx.p,
                Corrupted = true, Quantity = SweepRadius, Rarity = 2f, Biome = "Meadows"
            };
            // Rolling and materializing use separate fixed seeds, so the reward set repeats across
            // runs.
            List<ItemDrop.ItemData> blast = LootDrops.Materialize(shctx, LootDrops.Roll(shctx, new System.Random(7)), new System.Random(8));
            int gear = blast.Count(i => GearEnvelope.Of(i) != null);
            int corrupted = blast.Count(i => GearEnvelope.Of(i) != null && ItemCorruption.Is(i));
            // Rewards without a gear envelope are left out; the check needs at least one gear
            // item, and every gear item must be corrupted.
            fpu(gear > 0 && corrupted == gear,
                string.Format("mist kill x40 quantity: {0} rewards, gear {1}, corrupted gear {2} (expected all gear corrupted)", blast.Count, gear, corrupted), ref ctx);
            Clear(ctx.p);
            Line("  corrupt: " + (ctx.bad == 0 ? "OK" : ctx.bad + " problem(s)"));
            Line("  errors: " + SelfTest.ErrStop());
        }
    }
}
