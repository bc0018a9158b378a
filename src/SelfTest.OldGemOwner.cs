/*
 * Drives one long coroutine that checks how skill-board gems pick up the bearer's own stat rows:
 * it places gems on a board, sets rows, casts at a foe and compares the values each gem reports.
 * Each block repeats the same order: install a board, set rows, yield, cast or read a value, then
 * call Ac on a ratio with a tolerance. GemRuntime.ForceProc and GemPlayer.Raw are static state
 * changed for the run and restored in the finally block. The last line reports acBad as a failure
 * count, together with what ErrStop returns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using PassiveTree.Gems;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Run is an iterator, so nothing happens until the caller enumerates it; each nested
        /// IEnumerator it yields is handed back to that caller before the next step runs.
        /// </summary>
        public static IEnumerator Run(Player p)
        {
            // ErrStart pairs with the ErrStop call in the summary line at the end. acBad is zeroed
            // so that summary reflects this run only.
            ErrStart();
            acBad = 0;
            Clear(p);
            Rows();
            p.SetGodMode(true);
            yield return ToArena(p);
            // GemPlayer.Raw is saved before the try so the finally block can put it back. The
            // finally block also runs on the yield break below.
            var raw = GemPlayer.Raw;
            var club = Give(p, "Club");
            yield return Wield(p, club, 4f);
            // Four cells are taken by board coordinate. Every board installed below reuses these
            // same cells, so a gem placed at gbFocus is found again through NodeOf(gbFocus) after
            // each board change.
            var gbBasic = GbAt(0, 0);
            var gbFocus = GbAt(1, 0);
            var gbExtra = GbAt(2, 0);
            var gbSide = GbAt(1, -1);
            // act is passed unchanged to every Sample and Hit call in the run.
            int act = 700000;
            Character foe = GbFoe(p, 3f, 0f);
            yield return W(0.6f);
            try
            {
                GemRuntime.ForceProc = true;
                // Without a foe the run ends here. The finally block still resets ForceProc and
                // Raw, but Clear, Rows and the summary line after it are skipped.
                if (foe == null) { Ac(false, "no greydwarf"); yield break; }
                yield return Board(new[] { (gbBasic.Id, "activate-hit"), (gbFocus.Id, "effect-fire") });
                // Each Sample call is given a label, and the lines that follow read dmg by those
                // labels. A label that never lands in dmg would make those reads throw
                // KeyNotFoundException.
                Dictionary<string, float> dmg = new Dictionary<string, float>();
                yield return Sample(dmg, p, club, act, foe, AgNone, Array.Empty<Mod>());
                yield return Sample(dmg, p, club, act, foe, "inc", new[] { new Mod(Stat.DamagePct, 1f) { Form = Form.Inc } });
                yield return Sample(dmg, p, club, act, foe, "area", new[] { new Mod(Stat.DamagePct, 1f) { Form = Form.Inc, Overs = new[] { Subject.Area } } });
                yield return Sample(dmg, p, club, act, foe, "fire", new[] { new Mod(Stat.DamagePct, 1f) { Form = Form.Inc, Overs = new[] { Subject.Fire } } });
                yield return Sample(dmg, p, club, act, foe, "proj", new[] { new Mod(Stat.DamagePct, 1f) { Form = Form.Inc, Overs = new[] { Subject.Projectile } } });
                yield return Sample(dmg, p, club, act, foe, "more", new[] { new Mod(Stat.DamagePct, 1f) { Form = Form.More } });
                yield return Sample(dmg, p, club, act, foe, "inc+more", new[] {
                    new Mod(Stat.DamagePct, 1f) { Form = Form.Inc }, new Mod(Stat.DamagePct, 1f) { Form = Form.More } });
                // c is the no-row baseline that every ratio below is measured against. The c > 0f
                // term makes the first check fail when the cast dealt nothing.
                float c = dmg[AgNone];
                Line(string.Format(
                    "  Fire Burst damage out of the layer: none {0:0.##}, +100% {1:0.##}, +100% area {2:0.##}, +100% fire {3:0.##}, +100% projectile {4:0.##}, x2 {5:0.##}, +100% and x2 {6:0.##}",
                    c, dmg["inc"], dmg["area"], dmg["fire"], dmg["proj"], dmg["more"], dmg["inc+more"]));
                // A +100% general increase must lift damage past 1.3 times the baseline, and the
                // area-only and fire-only increases must land within 1% of it, so all three count
                // in one additive sum. Example: c = 10 gives inc ≈ 20, which passes because 20 >
                // 13, and area must fall in 19.8..20.2.
                Ac(c > 0f && dmg["inc"] > c * 1.3f && Mathf.Abs(dmg["area"] - dmg["inc"]) < 0.01f * dmg["inc"] && Mathf.Abs(dmg["fire"] - dmg["inc"]) < 0.01f * dmg["inc"],
                    string.Format("Fire Burst takes the bearer's increased damage: +100% general, area and fire land in one sum ({0:0.##} = {1:0.##} = {2:0.##} vs {3:0.##})",
                        dmg["inc"], dmg["area"], dmg["fire"], c));
                // A projectile-only increase must leave the value within 1% of the baseline,
                // because this gem does not count as a projectile.
                Ac(Mathf.Abs(dmg["proj"] - c) < 0.01f * c,
                    string.Format("Fire Burst is no projectile: +100% projectile damage leaves it {0:0.##} (= {1:0.##})", dmg["proj"], c));
                // Two checks here, each against a ratio of 2 with LumClipMax as the tolerance: x2
                // alone on the baseline, and x2 on top of +100% compared with +100% alone.
                // Example: c = 10, inc = 20 and inc+more = 40 give ratios of 2 and 2. A value of
                // 80 would mean the multiplier was applied twice.
                Ac(Mathf.Abs(dmg["more"] / c - 2f) < LumClipMax && Mathf.Abs(dmg["inc+more"] / dmg["inc"] - 2f) < LumClipMax,
                    string.Format("more multiplies once: x2 gives x{0:0.###}, on top of +100% x{1:0.###} (no second scaling of the old gem path)",
                        dmg["more"] / c, dmg["inc+more"] / dmg["inc"]));
                Rows();
                yield return W(0.3f);

                Node fire = NodeOf(gbFocus);
                // The radius comes from GemCast.Radius applied to the gem's "radius" parameter. A
                // missing node gives 0, which fails the small > 0f check.
                float small = fire == null ? 0f : GemCast.Radius(fire, fire.Def.P("radius"));
                Rows(new Mod(Stat.AreaPct, 1f) { Form = Form.Inc });
                yield return W(0.3f);
                // The node is looked up again after the rows change and is not reused from the
                // line above.
                fire = NodeOf(gbFocus);
                float big = fire == null ? 0f : GemCast.Radius(fire, fire.Def.P("radius"));
                yield return Board(new[] { (gbBasic.Id, "activate-hit"), (gbFocus.Id, "effect-fire"), (gbExtra.Id, "wide") });
                Node echo = NodeOf(gbFocus);
                float withWide = echo == null ? 0f : GemCast.Radius(echo, echo.Def.P("radius"));
                // inc is read from the AreaPct stat in the effect-fire scope, after the +100% area
                // row is set. It feeds both expected ratios below.
                float inc = Progress.Current.Stats.Get(Stat.AreaPct, GemCast.Scope(GemCatalog.Find("effect-fire"))) - 1f;
                // Wide Echo's +40% is expected to join the same additive sum, so the gain it gives
                // shrinks as other increases grow. Example: inc = 0 gives 2.4 / 2 = x1.2, and inc
                // = 0.5 gives 2.9 / 2.5 = x1.16.
                float mul = (2f + inc + 0.4f) / (2f + inc);
                // The +100% row must scale the radius by (2 + inc) / (1 + inc), and Wide Echo must
                // then scale it by mul, each within 0.01. Example: inc = 0 expects big to be twice
                // small.
                Ac(small > 0f && Mathf.Abs(big / small - (2f + inc) / (1f + inc)) < 0.01f
                        && Mathf.Abs(withWide / big - mul) < 0.01f,
                    string.Format("Fire Burst radius: {0:0.##} m -> {1:0.##} m with +100% area; with Wide Echo {2:0.##} m (x{3:0.###}, expected x{4:0.###}: +40% in the same sum)",
                        small, big, withWide, withWide / Mathf.Max(0.01f, big), mul));
                // The two-gem board is put back so the crit block runs without Wide Echo.
                yield return Board(new[] { (gbBasic.Id, "activate-hit"), (gbFocus.Id, "effect-fire") });

                int crits = 0;
                int casts = 12;
                // With a +100% critical chance row, every one of the 12 casts must crit. A single
                // miss fails the check because the test is crits == casts.
                Rows(new Mod(Stat.CritChance, 1f));
                yield return W(0.3f);
                for (int i = 0; i < casts; i++)
                {
                    // LastDealt is cleared first so that a cast which records no hit gives CritOf
                    // a null rather than the previous hit.
                    GemHits.LastDealt = null;
                    Hit(p, club, act, foe);
                    if (CriticalHits.CritOf(GemHits.LastDealt, out float _)) { crits++; }
                    // The foe's health is set back to 2000 after every cast so it stays alive for
                    // the whole series.
                    foe.SetHealth(2000f);
                    // This pauses after casts 4, 8 and 12 (i = 3, 7, 11), three times across the
                    // loop.
                    if (i % 4 == 3) { yield return W(0.05f); }
                }
                // chance appears only in the message. The pass condition counts actual crits.
                float chance = CriticalHits.Weapon(GemCast.Profile(GemCatalog.Find("effect-fire")), Progress.Current.Stats, Subjects.None, false, GemHits.LastDealt);
                Ac(crits == casts, string.Format("Fire Burst crits with the bearer's +100% critical chance: {0}/{1} (chance {2:0.#}%)", crits, casts, chance * 100f));
                Rows();
                yield return W(0.3f);
                // With the row gone, the gem's chance is read again and must be below 50%, so the
                // club's own crit does not flow into it.
                float own = CriticalHits.Weapon(GemCast.Profile(GemCatalog.Find("effect-fire")), Progress.Current.Stats, Subjects.None, false, GemHits.LastDealt);
                Ac(own < 0.5f, string.Format("without the row its chance is its own base with the tree: {0:0.#}% (the club's local crit is not its)", own * 100f));

                // This row raises ignite build-up only for hits tagged both Burning and Area.
                Rows(new Mod(Stat.AilmentBuildPct, 1f) { Form = Form.Inc, Overs = new[] { Subject.Burning, Subject.Area } });
                yield return W(0.3f);
                GemHits.LastDealt = null;
                Hit(p, club, act, foe);
                // The hit is captured before the next Hit call overwrites LastDealt. A null here
                // fails the check at the first Ac below.
                HitData plainHit = GemHits.LastDealt;
                foe.SetHealth(2000f);
                // build must come out at 1 within 0.001, meaning the +100% row arrived whole in
                // the increased sum.
                float build = CrossAilments.Read(plainHit, Stat.AilmentBuildPct, Subject.Burning);
                // The buildup support is added at gbSide while the build-up row is still set.
                yield return Board(new[] { (gbBasic.Id, "activate-hit"), (gbFocus.Id, "effect-fire"), (gbSide.Id, "buildup") });
                GemHits.LastDealt = null;
                Hit(p, club, act, foe);
                HitData deepHit = GemHits.LastDealt;
                foe.SetHealth(2000f);
                // The support must show up as a separate multiplier equal to 1 plus the catalog's
                // rank-1 "more" value, while the increased sum stays equal to build. Example: a
                // catalog value of 0.5 expects more = 1.5 and sum = 1.
                float more = CrossAilments.ReadMore(deepHit, Subject.Burning);
                float sum = CrossAilments.Read(deepHit, Stat.AilmentBuildPct, Subject.Burning);
                float expected = GemCatalog.Value(GemCatalog.Find("buildup"), "more", 1);
                Ac(plainHit != null && Mathf.Abs(build - 1f) < 0.001f,
                    string.Format("Fire Burst carries the bearer's «+100% ignite build-up with areas»: {0:0}% on its blow", build * 100f));
                Ac(deepHit != null && Mathf.Abs(more - (1f + expected)) < 0.001f && Mathf.Abs(sum - build) < 0.001f,
                    string.Format("Deep Wound: x{0:0.###} build-up (expected x{1:0.###}, a «×»), the increased sum stays {2:0}%", more, 1f + expected, sum * 100f));
                Rows();
                yield return Board(new[] { (gbBasic.Id, "activate-hit"), (gbFocus.Id, "effect-fire") });

                // Each of the four passes sets one row or none, casts once and stores
                // GemRuntime.LastShotDamage under its label.
                yield return Board(new[] { (gbBasic.Id, "activate-hit"), (gbFocus.Id, "ice-shards") });
                Dictionary<string, float> shots = new Dictionary<string, float>();
                foreach (var (key, mod) in new (string, Mod?)[] {
                    (AgNone, null),
                    ("proj", new Mod(Stat.DamagePct, 1f) { Form = Form.Inc, Overs = new[] { Subject.Projectile } }),
                    ("inc", new Mod(Stat.DamagePct, 1f) { Form = Form.Inc }),
                    ("area", new Mod(Stat.DamagePct, 1f) { Form = Form.Inc, Overs = new[] { Subject.Area } }) })
                {
                    if (mod.HasValue) Rows(mod.Value); else Rows();
                    yield return W(0.3f);
                    Hit(p, club, act, foe);
                    shots[key] = GemRuntime.LastShotDamage;
                    yield return W(0.2f);
                }
                // Projectile +100% must exceed 1.3 times the baseline and match general +100%
                // within 1%. Area +100% must stay within 1% of the baseline.
                Ac(shots[AgNone] > 0f && shots["proj"] > shots[AgNone] * 1.3f && Mathf.Abs(shots["proj"] - shots["inc"]) < 0.01f * shots["inc"] && Mathf.Abs(shots["area"] - shots[AgNone]) < 0.01f * shots[AgNone],
                    string.Format("Ice Shards take projectile damage: none {0:0.##}, +100% projectile {1:0.##} = +100% general {2:0.##}; +100% area leaves {3:0.##}",
                        shots[AgNone], shots["proj"], shots["inc"], shots["area"]));
                // This board is built by hand so that Branching's Rank can be raised to 2 on the
                // BoardState before TestSet installs it. Invalidate is then called after the
                // install.
                BoardState shardBoard = GbBoard(new[] {
                    (gbBasic.Id, "activate-hit"), (gbFocus.Id, "ice-shards"), (gbExtra.Id, "extra-projectile") });
                shardBoard.Cells[gbExtra.Id].Rank = 2;
                GemPlayer.TestSet(shardBoard);
                GemPlayer.Invalidate();
                Rows(new Mod(Stat.AdditionalProjectileChance, 0.6f));
                yield return W(0.4f);
                // baseCount is the catalog "count" rounded to the nearest whole shard. Each cast's
                // shard total is compared against it.
                int baseCount = Mathf.RoundToInt(GemCatalog.Find("ice-shards").P("count"));
                List<int> got = new List<int>();
                for (int i = 0; i < 80; i++)
                {
                    int shotsBefore = GemRuntime.Shots;
                    Hit(p, club, act, foe);
                    // The shard count for one cast is the rise in the GemRuntime.Shots counter
                    // across that single Hit call.
                    got.Add(GemRuntime.Shots - shotsBefore);
                    if (i % 10 == 9) { yield return W(0.15f); }
                }
                // atTop is the share of casts that reached baseCount + 3. Example: 76 such casts
                // out of 80 gives 0.95.
                float atTop = (float)got.Count(count => count == baseCount + 3) / got.Count;
                // Every cast must land between baseCount + 2 and baseCount + 3 shards, with more
                // than 80% at the top. As the message puts it, +60% and +235% add to 2.95, which
                // means 2 extra shards always and a third on about 95% of casts.
                Ac(got.Min() >= baseCount + 2 && got.Max() <= baseCount + 3 && atTop > 0.8f,
                    string.Format("Ice Shards: the bearer's +60% and Branching's +235% roll once: {0}..{1} shards, {2:0}% at {3} over {4} casts (expected {5}..{6}, ~95%)",
                        got.Min(), got.Max(), atTop * 100f, baseCount + 3, got.Count, baseCount + 2, baseCount + 3));
                yield return Board(new[] { (gbBasic.Id, "activate-hit"), (gbFocus.Id, "ice-shards") });

                Mod[] offer = { new Mod(Stat.ProjectilePierceChance, 1f) };
                Rows(offer);
                yield return W(0.3f);
                Hit(p, club, act, foe);
                // Pierce is read with the row set first and then without it. The row must add
                // exactly one pierce.
                int before = GemRuntime.LastPierce;
                Rows();
                yield return W(0.3f);
                Hit(p, club, act, foe);
                int shard = GemRuntime.LastPierce;
                Ac(before == shard + 1, string.Format("Ice Shards pierce with the bearer's +100% pierce chance: {0} -> {1}", shard, before));
                yield return W(0.6f);

                yield return Board(new[] { (gbBasic.Id, "activate-hit"), (gbFocus.Id, "storm-proc") });
                Rows();
                yield return W(0.3f);
                Node spark = NodeOf(gbFocus);
                // The chain target count comes from the gem's "targets" parameter, rounded, and
                // passed to GemCast.ChainTargets with false as the third argument.
                int chainBase = spark == null ? 0 : GemCast.ChainTargets(spark, Mathf.RoundToInt(spark.Def.P("targets")), false);
                // Two Chain Lightning rows are set together, a flat +1 limit and +100% chain
                // chance. Together they must add exactly 2 targets.
                Rows(new Mod(Stat.Limit, 1f) { Form = Form.Flat, Overs = new[] { Subject.ChainLightning } },
                    new Mod(Stat.ProjectileChainChance, 1f) { Overs = new[] { Subject.ChainLightning } });
                yield return W(0.3f);
                spark = NodeOf(gbFocus);
                int chainMore = spark == null ? 0 : GemCast.ChainTargets(spark, Mathf.RoundToInt(spark.Def.P("targets")), false);
                Ac(chainBase > 0 && chainMore == chainBase + 2,
                    string.Format("Eikthyr's Spark: {0} -> {1} enemies with +1 Chain Lightning limit and +100% Chain Lightning chain chance", chainBase, chainMore));
                Rows();
                yield return W(0.3f);

                yield return Board(new[] { (gbBasic.Id, "activate-hit"), (gbFocus.Id, "bat-proc") });
                Dictionary<string, float> health = new Dictionary<string, float>();
                Dictionary<string, float> bite = new Dictionary<string, float>();
                Dictionary<string, float> secs = new Dictionary<string, float>();
                Dictionary<string, float> factor = new Dictionary<string, float>();
                foreach (var (key, mod) in new (string, Mod?)[] {
                    (AgNone, null),
                    ("life", new Mod(Stat.MaxHealthPct, 1f) { Form = Form.Inc, Overs = new[] { Subject.Minion } }),
                    ("dmg", new Mod(Stat.MinionDamagePct, 1f)),
                    ("dur", new Mod(Stat.EffectDurationPct, 1f) { Form = Form.Inc, Overs = new[] { Subject.Minion } }) })
                {
                    if (mod.HasValue) Rows(mod.Value); else Rows();
                    yield return W(ArenaFlat);
                    // The minion health factor is read from the current stats before casting. It
                    // becomes the expected ratio below.
                    factor[key] = CreatureBonuses.MinionHealthFactor(Progress.Current.Stats);
                    // LastBat is cleared so a cast that summons nothing records a health of 0.
                    GemSummons.LastBat = null;
                    Hit(p, club, act, foe);
                    yield return W(1.5f);
                    Character bat = GemSummons.LastBat;
                    // EnemyDifficulty.Ensure is called on the bat before its max health is read.
                    if (bat != null) EnemyDifficulty.Ensure(bat);
                    health[key] = bat != null ? bat.GetMaxHealth() : 0f;
                    bite[key] = GemSummons.LastBite;
                    secs[key] = GemSummons.LastSeconds;
                }
                // The health ratio falls back to 0 when the baseline bat is missing, which fails
                // the check.
                float ratio = health[AgNone] > 0f ? health["life"] / health[AgNone] : 0f;
                Line(string.Format(
                    "  Night Brood: health {0:0.#} -> {1:0.#} with +100% minion health (x{2:0.###}); bite {3:0.##} -> {4:0.##} with +100% minion damage; {5:0.#} s -> {6:0.#} s with +100% minion duration",
                    health[AgNone], health["life"], ratio, bite[AgNone], bite["dmg"], secs[AgNone], secs["dur"]));
                // The expected ratio is the factor with the row divided by the factor without it,
                // and the result must match within 3%. Example: factors 1 and 2 expect x2, while
                // applying the factor twice would give x4.
                float wanted = factor["life"] / Mathf.Max(0.01f, factor[AgNone]);
                Ac(Mathf.Abs(ratio - wanted) < 0.03f * wanted,
                    string.Format("Night Brood health takes the bearer's +100% minion health once: x{0:0.###} (expected x{1:0.###}, the minion system's factor; its square would be twice)",
                        ratio, wanted));
                // Minion damage must leave the stored bite unchanged within 0.001.
                Ac(Mathf.Abs(bite["dmg"] - bite[AgNone]) < 0.001f,
                    string.Format("Night Brood bite base unchanged by minion damage ({0:0.##}): the minion system adds it at each bite, once", bite[AgNone]));
                // Duration must grow past 1.3 times the baseline, and the baseline must be
                // positive.
                Ac(secs[AgNone] > 0f && secs["dur"] / secs[AgNone] > 1.3f,
                    string.Format("Night Brood lasts {0:0.#} s -> {1:0.#} s with +100% minion duration", secs[AgNone], secs["dur"]));
                Rows();
                yield return W(0.3f);

                BoardState auraBoard = GbBoard(new[] { (gbBasic.Id, "endurance-aura") });
                // The aura gem's cell is added to On, and eitr is topped up, before the board is
                // installed.
                auraBoard.On.Add(gbBasic.Id);
                p.AddEitr(9999f);
                GemPlayer.TestSet(auraBoard);
                GemPlayer.Invalidate();
                Rows();
                yield return W(0.4f);
                Node aura = NodeOf(gbBasic);
                float strength = aura == null ? 0f : GemAuras.Strength(aura);
                float reach = aura == null ? 0f : GemAuras.Radius(aura);
                Rows(new Mod(Stat.AuraEffectPct, 1f) { Form = Form.Inc },
                    new Mod(Stat.AreaPct, 1f) { Form = Form.Inc, Overs = new[] { Subject.Aura } });
                yield return W(0.4f);
                aura = NodeOf(gbBasic);
                float strengthBig = aura == null ? 0f : GemAuras.Strength(aura);
                float reachBig = aura == null ? 0f : GemAuras.Radius(aura);
                // Aura strength and radius must each grow past 1.3 times with the two rows.
                // Mathf.Max keeps a zero base radius from dividing by zero.
                Ac(strength > 0f && strengthBig / strength > 1.3f && reachBig / Mathf.Max(0.01f, reach) > 1.3f,
                    string.Format("Steadfast Circle: strength {0:0.###} -> {1:0.###} with +100% aura effect, radius {2:0.##} -> {3:0.##} m with +100% aura area",
                        strength, strengthBig, reach, reachBig));
                Dictionary<string, float> tick = new Dictionary<string, float>();
                foreach (var (key, mod) in new (string, Mod?)[] {
                    (AgNone, null),
                    ("dot", new Mod(Stat.DamagePct, 1f) { Form = Form.Inc, Overs = new[] { Subject.Periodic } }),
                    ("inc", new Mod(Stat.DamagePct, 1f) { Form = Form.Inc }),
                    ("more", new Mod(Stat.DamagePct, 1f) { Form = Form.More }) })
                {
                    if (mod.HasValue) Rows(mod.Value); else Rows();
                    yield return W(0.3f);
                    // No cast is made here. GemCast.Periodic scales a fresh DamageTypes that
                    // starts with 10 poison, and the scaled value is read back from t.
                    HitData.DamageTypes t = default;
                    t.m_poison = 10f;
                    GemCast.Periodic(ref t, GemCatalog.Find("poison-aura"));
                    tick[key] = t.m_poison;
                }
                // Damage over time must match general +100% within 1% and exceed 1.3 times the
                // baseline. The x2 more row must double the tick within LumClipMax.
                Ac(tick["dot"] > tick[AgNone] * 1.3f && Mathf.Abs(tick["dot"] - tick["inc"]) < 0.01f * tick["inc"]
                        && Mathf.Abs(tick["more"] / tick[AgNone] - 2f) < LumClipMax,
                    string.Format("Plague Breath per tick: {0:0.##} -> {1:0.##} with +100% damage over time = {2:0.##} with +100% damage; x2 more {3:0.##}",
                        tick[AgNone], tick["dot"], tick["inc"], tick["more"]));
                Rows();
                // The board is reset to BoardState.Fresh so the curse block runs with no gems
                // placed.
                GemPlayer.TestSet(BoardState.Fresh());
                yield return W(0.3f);

                var curse = GemCatalog.Find("curse-enfeeble");
                Rows();
                yield return W(0.3f);
                // The curse value is computed directly with an empty SupportMods and the current
                // stats, once before and once after the curse-effect row.
                float baseV = Curses.Value(curse, 1, new SupportMods(), Progress.Current.Stats);
                Rows(new Mod(Stat.AilmentEffectPct, 1f) { Form = Form.Inc, Overs = new[] { Subject.Curse } });
                yield return W(0.3f);
                float incV = Curses.Value(curse, 1, new SupportMods(), Progress.Current.Stats);
                // +100% curse effect must double the value within LumClipMax.
                Ac(baseV > 0f && Mathf.Abs(incV / baseV - 2f) < LumClipMax,
                    string.Format("Broken Will: {0:0.#}% -> {1:0.#}% with +100% curse effect", baseV * 100f, incV * 100f));
                Rows();
                yield return W(0.3f);

                // These cells are addressed through GbAt directly. The aura sits at (0,0) and is
                // switched on, Branching at (1,0), the shards at (2,0) and the hit trigger at
                // (2,-1).
                BoardState chanceBoard = GbBoard(new[] {
                    (GbAt(0, 0).Id, "activate-aura"), (GbAt(1, 0).Id, "extra-projectile"),
                    (GbAt(2, 0).Id, "ice-shards"), (GbAt(2, -1).Id, "activate-hit") });
                chanceBoard.On.Add(GbAt(0, 0).Id);
                // The capacity and max eitr rows are set before the board is installed.
                Rows(new Mod(Stat.CapacityFlat, 100f) { Form = Form.Flat, Overs = new[] { Subject.SkillBoard } },
                    new Mod(Stat.MaxEitrFlat, 3000f));
                yield return W(0.4f);
                GemPlayer.TestSet(chanceBoard);
                GemPlayer.Invalidate();
                // GetMaxEitr is called before AddEitr, and its result is not used.
                p.GetMaxEitr(); p.AddEitr(9999f);
                GemAuras.SchemeChanged();
                yield return W(2.5f);
                // Stats are recomputed before held is read, after the aura scheme change.
                Progress.Current.RecomputeStats();
                yield return W(0.2f);
                Node shards = NodeOf(GbAt(2, 0));
                // held is the bearer's total additional projectile chance, which must be at least
                // 0.99 with the aura running.
                float held = Progress.Current.Stats.Get(Stat.AdditionalProjectileChance);
                // chanceShard is what the shards read in total, and chanceOnBoard is what their
                // board node holds on its own. Their difference must equal held − 1. Example: held
                // = 1 requires both readings to match.
                float chanceShard = shards == null ? -1f : ProjectileMods.Of(
                    GemCast.With(shards), Stat.AdditionalProjectileChance);
                float chanceOnBoard = shards == null ? -1f : shards.Mods.Stats.Get(Stat.AdditionalProjectileChance);
                // undo is the shards' own projectile damage multiplier. undo × 0.85 must come out
                // at 1 within 0.002, so undo must be about 1 / 0.85 ≈ 1.176.
                float undo = shards == null ? 0f : GemCast.Own(shards).MulOf(Stat.DamagePct,
                    Subjects.Of(Subject.Projectile));
                float taken = 0.85f;
                Ac(GemAuras.HeldCount > 0 && held >= 0.99f
                        && Mathf.Abs(chanceShard - chanceOnBoard - (held - 1f)) < 0.001f
                        && Mathf.Abs(undo * taken - 1f) < 0.002f,
                    string.Format("Branching beside the Circle and the shards: the bearer holds +{0:0}% from the Circle, the shards read {1:0}% = the board's {2:0}% (the Circle's form taken back: x{3:0.###} damage undoes its x{4:0.##})",
                        held * 100f, chanceShard * 100f, chanceOnBoard * 100f, undo, taken));
                // The board is cleared and the aura scheme is notified so that no aura stays held
                // after the block.
                GemPlayer.TestSet(BoardState.Fresh());
                GemAuras.SchemeChanged();
                Rows();
                yield return W(1.6f);
            }
            finally
            {
                // ForceProc and Raw are restored here whether the run completes or leaves through
                // yield break.
                GemRuntime.ForceProc = false;
                GemPlayer.Raw = raw;
            }
            Clear(p);
            Rows();
            // The summary shows "OK" when acBad is 0 and otherwise the failure count, followed by
            // what ErrStop returns.
            Line("  gemowner: " + (acBad != 0 ? acBad + " FAIL(s)" : "OK") + "; errors: " + ErrStop());
        }
    }
}
