/*
 * Runs one self-test coroutine step that puts skill gems on the player's board, casts them at a
 * spawned foe or reads their computed values, and checks each result against the player's own stat
 * rows. Every scenario follows the same order: set rows through Rows, swap the board through GbSet
 * or GemPlayer.TestSet, wait so the change settles, then cast or read, and record the outcome with
 * Ac. Results pass through shared static fields such as GemHits.LastDealt,
 * GemRuntime.LastShotDamage, Shots and LastPierce, and GemSummons.LastBat, so each read must come
 * straight after the cast that wrote it. The try/finally turns forced procs off, puts back the
 * board saved at entry and hands the foe to GbKill. This happens even when the step stops early at
 * the missing-foe check.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using PassiveTree.Gems;

namespace PassiveTree;

/// <summary>
/// Skill gems against the bearer's own stat rows: Fire Burst, Ice Shards,
/// Eikthyr's Spark, Night Brood, an aura, Plague Breath and Broken Will are
/// cast for real at a greydwarf, and every number is read where the world
/// writes it.
/// </summary>
public static partial class SelfTest
{
    /// <summary>
    /// Yields waits between steps rather than running in one frame, because row and board changes
    /// are only read back after a wait; a failed check does not stop the step, so later scenarios
    /// still run.
    /// </summary>
    private static IEnumerator GemOwnerStep(Player p)
    {
        // Opens the error capture whose text ErrStop returns for the summary line at the end.
        ErrStart();
        // The summary reads acBad as the failure count, so it starts at zero for this step alone.
        acBad = 0;
        Clear(p);
        Rows();
        // Keeps the player from taking damage through the dozens of casts and summons that follow.
        p.SetGodMode(true);
        yield return ToArena(p);

        // Saved before any board swap; the finally block parses this back, or installs a fresh
        // board when it is null.
        string prior = GemPlayer.Raw;
        var club = Give(p, "Club");
        yield return Wield(p, club);

        // The four cells stay fixed for most scenarios: fbS holds the trigger, fbE the effect gem,
        // fbR a support (Wide Echo, Branching) and fbB, below fbE at (1, -1), holds Deep Wound.
        var fbS = GbAt(0, 0);
        var fbE = GbAt(1, 0);
        var fbR = GbAt(2, 0);
        var fbB = GbAt(1, -1);
        int act = 700_000;
        // The foe stands 3 m out; a null here fails the step at the first check.
        var foe = GbFoe(p, 3f);
        yield return W(0.6f);
        try
        {
            // Stays on for the whole try block and is cleared only in finally.
            GemRuntime.ForceProc = true;
            // The yield break still runs the finally block, so the board and ForceProc are
            // restored.
            if (foe == null) { Ac(false, "no greydwarf"); yield break; }

            // 1. Fire Burst's damage under the bearer's rows: increased damage,
            //    general, area and fire, lands in one sum, projectile damage
            //    leaves it alone, and a more row multiplies once.
            {
                // Trigger plus Fire Burst only; every later Fire Burst scenario returns to this
                // layout.
                yield return GbSet(new[] { (fbS.Id, "activate-hit"), (fbE.Id, "effect-fire") });
                var dmg = new Dictionary<string, float>();
                yield return Measure(AgNone);
                yield return Measure("inc", new Mod(Stat.DamagePct, 1) { Form = Form.Inc });
                yield return Measure("area", new Mod(Stat.DamagePct, 1) { Form = Form.Inc, Overs = new[] { Subject.Area } });
                yield return Measure("fire", new Mod(Stat.DamagePct, 1) { Form = Form.Inc, Overs = new[] { Subject.Fire } });
                yield return Measure("proj", new Mod(Stat.DamagePct, 1) { Form = Form.Inc, Overs = new[] { Subject.Projectile } });
                yield return Measure("more", new Mod(Stat.DamagePct, 1) { Form = Form.More });
                // Both forms in one row set, so the check below can compare it with the increased
                // row alone.
                yield return Measure("inc+more", new Mod(Stat.DamagePct, 1) { Form = Form.Inc },
                    new Mod(Stat.DamagePct, 1) { Form = Form.More });

                // Baseline for every ratio below; the first check requires it to be above zero.
                float none = dmg[AgNone];
                Line($"  Fire Burst damage out of the layer: none {none:0.##}, +100% {dmg["inc"]:0.##}, " +
                    $"+100% area {dmg["area"]:0.##}, +100% fire {dmg["fire"]:0.##}, +100% projectile " +
                    $"{dmg["proj"]:0.##}, x2 {dmg["more"]:0.##}, +100% and x2 {dmg["inc+more"]:0.##}");
                // With base 40, +100% must give more than 52, and the area and fire rows must land
                // within 1% of the general one, so all three feed one sum.
                Ac(none > 0f && dmg["inc"] > none * 1.3f &&
                    Mathf.Abs(dmg["area"] - dmg["inc"]) < 0.01f * dmg["inc"] &&
                    Mathf.Abs(dmg["fire"] - dmg["inc"]) < 0.01f * dmg["inc"],
                    $"Fire Burst takes the bearer's increased damage: +100% general, area and fire land in " +
                    $"one sum ({dmg["inc"]:0.##} = {dmg["area"]:0.##} = {dmg["fire"]:0.##} vs {none:0.##})");
                // A projectile-only row must leave Fire Burst within 1% of the baseline.
                Ac(Mathf.Abs(dmg["proj"] - none) < 0.01f * none,
                    $"Fire Burst is no projectile: +100% projectile damage leaves it {dmg["proj"]:0.##} " +
                    $"(= {none:0.##})");
                // Both ratios must be 2 within 0.01: base 40 gives 80 with the more row, and an
                // increased result of 80 gives 160 with both rows, so the more row applies exactly
                // once.
                Ac(Mathf.Abs(dmg["more"] / none - 2f) < 0.01f &&
                    Mathf.Abs(dmg["inc+more"] / dmg["inc"] - 2f) < 0.01f,
                    $"more multiplies once: x2 gives x{dmg["more"] / none:0.###}, on top of +100% " +
                    $"x{dmg["inc+more"] / dmg["inc"]:0.###} (no second scaling of the old gem path)");
            }

            // 2. Fire Burst's radius with +100% area, then with Wide Echo
            //    beside it: its +40% joins the same sum.
            {
                Rows();
                yield return W();
                // A missing node gives radius 0, which fails the r0 > 0 condition rather than
                // throwing.
                var f = GbNode(fbE);
                float r0 = f == null ? 0 : GemCast.Radius(f, f.Def.P("radius"));
                Rows(new Mod(Stat.AreaPct, 1) { Form = Form.Inc });
                yield return W();
                f = GbNode(fbE);
                float r1 = f == null ? 0 : GemCast.Radius(f, f.Def.P("radius"));
                yield return GbSet(new[] { (fbS.Id, "activate-hit"), (fbE.Id, "effect-fire"), (fbR.Id, "wide") });
                f = GbNode(fbE);
                float r2 = f == null ? 0 : GemCast.Radius(f, f.Def.P("radius"));
                // Read while the +100% area row is still set; the minus 1 turns the stat's value
                // into the area term used in the ratios below.
                float area = Progress.Current.Stats.Get(Stat.AreaPct, GemCast.Scope(GemCatalog.Find("effect-fire"))) - 1;
                // With area 0.5, r1/r0 must be 2.5/1.5 ≈ 1.667 and r2/r1 must be 2.9/2.5 = 1.16,
                // which means Wide Echo's 0.4 is added to the same sum rather than multiplied on.
                float expect = (2f + area + 0.4f) / (2f + area);
                Ac(r0 > 0f && Mathf.Abs(r1 / r0 - (2f + area) / (1f + area)) < 0.01f &&
                    Mathf.Abs(r2 / r1 - expect) < 0.01f,
                    $"Fire Burst radius: {r0:0.##} m -> {r1:0.##} m with +100% area; with Wide Echo {r2:0.##} m " +
                    $"(x{r2 / Mathf.Max(0.01f, r1):0.###}, expected x{expect:0.###}: +40% in the same sum)");
                // Drops Wide Echo so the crit and build-up scenarios see only the trigger and Fire
                // Burst.
                yield return GbSet(new[] { (fbS.Id, "activate-hit"), (fbE.Id, "effect-fire") });
            }

            // 3. Critical: with +100% critical chance every one of 12 casts
            //    crits; a short wait after every fourth.
            {
                int crits = 0, hits = 12;
                Mod[] rows = { new Mod(Stat.CritChance, 1) };
                Rows(rows);
                yield return W();
                for (int i = 0; i < hits; i++)
                {
                    // Cleared before each cast so a cast that deals nothing reads as null instead
                    // of reusing the previous hit.
                    GemHits.LastDealt = null;
                    Cast(foe);
                    if (CriticalHits.CritOf(GemHits.LastDealt, out _)) crits++;
                    // Health is reset after every cast so the foe survives all twelve.
                    foe.SetHealth(2000f);
                    // Pauses after casts 4, 8 and 12 (i = 3, 7, 11).
                    if (i % 4 == 3) yield return W(0.05f);
                }
                // Used only in the message; the pass condition is that all 12 casts crit.
                float chance = CriticalHits.Weapon(GemCast.Profile(GemCatalog.Find("effect-fire")),
                    Progress.Current.Stats, Subjects.None, false, GemHits.LastDealt);
                Ac(crits == hits, $"Fire Burst crits with the bearer's +100% critical chance: {crits}/{hits} " +
                    $"(chance {chance * 100f:0.#}%)");
            }
            Rows();
            yield return W();
            float pale = CriticalHits.Weapon(GemCast.Profile(GemCatalog.Find("effect-fire")),
                Progress.Current.Stats, Subjects.None, false, GemHits.LastDealt);
            // With the rows cleared, the computed chance must fall below 50%, so the wielded
            // club's own crit is not counted for the gem.
            Ac(pale < 0.5f, $"without the row its chance is its own base with the tree: {pale * 100f:0.#}% " +
                "(the club's local crit is not its)");
            // Set before the build-up scenario opens, so the wait on the next line lets it apply
            // before the first cast.
            Rows(new Mod(Stat.AilmentBuildPct, 1) { Form = Form.Inc, Overs = new[] { Subject.Burning, Subject.Area } });
            yield return W();

            // 4. Ignite build-up: the bearer's +100% build-up with areas reaches
            //    the blow, and Deep Wound adds its own more on top of it.
            {
                GemHits.LastDealt = null;
                Cast(foe);
                var hit = GemHits.LastDealt;
                foe.SetHealth(2000f);
                // The +100% increased row must read back as 1.0 on the blow.
                float bud = CrossAilments.Read(hit, Stat.AilmentBuildPct, Subject.Burning);
                // Adds Deep Wound on fbB; the cast after this is compared with the one before.
                yield return GbSet(new[] { (fbS.Id, "activate-hit"), (fbE.Id, "effect-fire"), (fbB.Id, "buildup") });
                GemHits.LastDealt = null;
                Cast(foe);
                var hit2 = GemHits.LastDealt;
                foe.SetHealth(2000f);
                float bud2 = CrossAilments.ReadMore(hit2, Subject.Burning);
                float plus = CrossAilments.Read(hit2, Stat.AilmentBuildPct, Subject.Burning);
                // The support's "more" value from the catalog; with 0.3 the check expects x1.3
                // build-up.
                float mbud = GemCatalog.Value(GemCatalog.Find("buildup"), "more", 1);
                Ac(hit != null && Mathf.Abs(bud - 1f) < 0.001f,
                    $"Fire Burst carries the bearer's «+100% ignite build-up with areas»: {bud * 100f:0}% on its blow");
                // The more factor must equal 1 + mbud, and the increased sum must stay equal to
                // the first blow's, so the support does not leak into the increased sum.
                Ac(hit2 != null && Mathf.Abs(bud2 - (1f + mbud)) < 0.001f &&
                    Mathf.Abs(plus - bud) < 0.001f,
                    $"Deep Wound: x{bud2:0.###} build-up (expected x{1f + mbud:0.###}, a «×»), the increased " +
                    $"sum stays {plus * 100f:0}%");
                Rows();
                yield return GbSet(new[] { (fbS.Id, "activate-hit"), (fbE.Id, "effect-fire") });
            }

            // 5. Ice Shards take projectile damage, and area damage leaves
            //    them alone.
            {
                // Puts Ice Shards in fbE; the trigger cell is unchanged.
                yield return GbSet(new[] { (fbS.Id, "activate-hit"), (fbE.Id, "ice-shards") });
                var dmg = new Dictionary<string, float>();
                (string Tag, Mod? M)[] rows =
                {
                    (AgNone, null),
                    ("proj", new Mod(Stat.DamagePct, 1) { Form = Form.Inc, Overs = new[] { Subject.Projectile } }),
                    ("inc", new Mod(Stat.DamagePct, 1) { Form = Form.Inc }),
                    ("area", new Mod(Stat.DamagePct, 1) { Form = Form.Inc, Overs = new[] { Subject.Area } }),
                };
                foreach (var row in rows)
                {
                    // The baseline row passes an empty array, which clears every row.
                    Rows(row.M.HasValue ? new[] { row.M.Value } : new Mod[0]);
                    yield return W();
                    Cast(foe);
                    // Read right after the cast, before the next one overwrites it.
                    dmg[row.Tag] = GemRuntime.LastShotDamage;
                    yield return W(0.2f);
                }
                // The projectile row must raise damage above 1.3x and equal the general row within
                // 1%, while the area row must stay within 1% of the baseline.
                Ac(dmg[AgNone] > 0f && dmg["proj"] > dmg[AgNone] * 1.3f &&
                    Mathf.Abs(dmg["proj"] - dmg["inc"]) < 0.01f * dmg["inc"] &&
                    Mathf.Abs(dmg["area"] - dmg[AgNone]) < 0.01f * dmg[AgNone],
                    $"Ice Shards take projectile damage: none {dmg[AgNone]:0.##}, +100% projectile " +
                    $"{dmg["proj"]:0.##} = +100% general {dmg["inc"]:0.##}; +100% area leaves {dmg["area"]:0.##}");

                // 6. …and extra projectiles: the bearer's +60% and Branching at
                //    rank 2 roll once, landing on base+2..3.
                var board = GbBoard(new[] { (fbS.Id, "activate-hit"), (fbE.Id, "ice-shards"), (fbR.Id, "extra-projectile") });
                // The rank is set on the board object before TestSet installs it, then Invalidate
                // makes the new board take effect.
                board.Cells[fbR.Id].Rank = 2;
                GemPlayer.TestSet(board);
                GemPlayer.Invalidate();
                // 0.6 is the bearer's +60%; with the support's +235% the single roll totals 2.95:
                // two extra shards always and a third on 95% of casts.
                Rows(new Mod(Stat.AdditionalProjectileChance, 0.6f));
                yield return W(0.4f);
                // Rounded because the catalog parameter is a float.
                int baseCount = Mathf.RoundToInt(GemCatalog.Find("ice-shards").P("count"));
                var seen = new List<int>();
                for (int i = 0; i < 80; i++)
                {
                    // The shot counter's rise across one cast gives the number of shards that cast
                    // fired.
                    int before = GemRuntime.Shots;
                    Cast(foe);
                    seen.Add(GemRuntime.Shots - before);
                    if (i % 10 == 9) yield return W(0.15f);
                }
                // The share of casts that reached base+3.
                float rate = (float)seen.Count(s => s == baseCount + 3) / seen.Count;
                // Every cast must fire base+2 or base+3 shards, and more than 80% must fire
                // base+3; the 0.8 bound leaves room below the expected 95% over 80 random rolls.
                Ac(seen.Min() >= baseCount + 2 && seen.Max() <= baseCount + 3 && rate > 0.8f,
                    $"Ice Shards: the bearer's +60% and Branching's +235% roll once: {seen.Min()}..{seen.Max()} " +
                    $"shards, {rate * 100f:0}% at {baseCount + 3} over {seen.Count} casts (expected {baseCount + 2}..{baseCount + 3}, ~95%)");
                // Drops Branching so the pierce counts that follow are not mixed with extra
                // shards.
                yield return GbSet(new[] { (fbS.Id, "activate-hit"), (fbE.Id, "ice-shards") });

                // 7. …and pierce: +100% pierce chance pierces one more.
                Rows(new Mod(Stat.ProjectilePierceChance, 1));
                yield return W();
                Cast(foe);
                // Read with the +100% pierce row set; the baseline is taken afterwards with the
                // rows cleared.
                int pierced = GemRuntime.LastPierce;
                Rows();
                yield return W();
                Cast(foe);
                int pierceBase = GemRuntime.LastPierce;
                // The row must add exactly one pierce.
                Ac(pierced == pierceBase + 1,
                    $"Ice Shards pierce with the bearer's +100% pierce chance: {pierceBase} -> {pierced}");
                yield return W(0.6f);
            }

            // 8. Eikthyr's Spark: +1 Chain Lightning limit and +100% chain
            //    chance add two targets; then Night Brood's minion rows.
            {
                yield return GbSet(new[] { (fbS.Id, "activate-hit"), (fbE.Id, "storm-proc") });
                Rows();
                yield return W();
                var x = GbNode(fbE);
                // Counts targets from the node's "targets" parameter; a missing node gives 0 and
                // fails the check.
                int chainBase = x == null ? 0 : GemCast.ChainTargets(x, Mathf.RoundToInt(x.Def.P("targets")), false);
                // Both rows are scoped to Chain Lightning: a flat +1 limit and a chain chance of
                // 1.
                Rows(new Mod(Stat.Limit, 1) { Form = Form.Flat, Overs = new[] { Subject.ChainLightning } },
                    new Mod(Stat.ProjectileChainChance, 1) { Overs = new[] { Subject.ChainLightning } });
                yield return W();
                x = GbNode(fbE);
                int chainFull = x == null ? 0 : GemCast.ChainTargets(x, Mathf.RoundToInt(x.Def.P("targets")), false);
                // Each row must add exactly one target, so the total rises by two.
                Ac(chainBase > 0 && chainFull == chainBase + 2,
                    $"Eikthyr's Spark: {chainBase} -> {chainFull} enemies with +1 Chain Lightning limit and " +
                    "+100% Chain Lightning chain chance");
                Rows();
                yield return W();
                // Installs Night Brood for the four minion row sets.
                yield return GbSet(new[] { (fbS.Id, "activate-hit"), (fbE.Id, "bat-proc") });
                var life = new Dictionary<string, float>();
                var bite = new Dictionary<string, float>();
                var aging = new Dictionary<string, float>();
                // The minion system's own health factor for each row set, which sets the expected
                // ratio.
                var ahp = new Dictionary<string, float>();
                (string Tag, Mod? M)[] bRows =
                {
                    (AgNone, null),
                    ("life", new Mod(Stat.MaxHealthPct, 1) { Form = Form.Inc, Overs = new[] { Subject.Minion } }),
                    ("dmg", new Mod(Stat.MinionDamagePct, 1)),
                    ("dur", new Mod(Stat.EffectDurationPct, 1) { Form = Form.Inc, Overs = new[] { Subject.Minion } }),
                };
                foreach (var row in bRows)
                {
                    Rows(row.M.HasValue ? new[] { row.M.Value } : new Mod[0]);
                    yield return W(ArenaFlat);
                    ahp[row.Tag] = CreatureBonuses.MinionHealthFactor(Progress.Current.Stats);
                    // Cleared so a cast that summons nothing leaves null, and the health reads as
                    // 0.
                    GemSummons.LastBat = null;
                    Cast(foe);
                    // Gives the summon time to appear before it is read.
                    yield return W(1.5f);
                    var bat = GemSummons.LastBat;
                    // Called on the summon before its maximum health is read.
                    if (bat != null) EnemyDifficulty.Ensure(bat);
                    life[row.Tag] = bat != null ? bat.GetMaxHealth() : 0;
                    bite[row.Tag] = GemSummons.LastBite;
                    aging[row.Tag] = GemSummons.LastSeconds;
                }
                // Zero when no baseline summon appeared, which fails the check below.
                float factor = life[AgNone] > 0 ? life["life"] / life[AgNone] : 0;
                Line($"  Night Brood: health {life[AgNone]:0.#} -> {life["life"]:0.#} with +100% minion health " +
                    $"(x{factor:0.###}); bite {bite[AgNone]:0.##} -> {bite["dmg"]:0.##} with +100% minion damage; " +
                    $"{aging[AgNone]:0.#} s -> {aging["dur"]:0.#} s with +100% minion duration");
                // With factors 1.0 and 2.0 the expected ratio is x2; applying the health row twice
                // would give x4.
                float expect = ahp["life"] / Mathf.Max(0.01f, ahp[AgNone]);
                // The measured health must be within 3% of the minion system's factor.
                Ac(Mathf.Abs(factor - expect) < 0.03f * expect,
                    $"Night Brood health takes the bearer's +100% minion health once: x{factor:0.###} " +
                    $"(expected x{expect:0.###}, the minion system's factor; its square would be twice)");
                // The stored bite must not change with minion damage, since the check expects that
                // damage to be added at each bite instead.
                Ac(Mathf.Abs(bite["dmg"] - bite[AgNone]) < 0.001f,
                    $"Night Brood bite base unchanged by minion damage ({bite[AgNone]:0.##}): " +
                    "the minion system adds it at each bite, once");
                // The summon's lifetime must rise by more than 1.3x.
                Ac(aging[AgNone] > 0f && aging["dur"] / aging[AgNone] > 1.3f,
                    $"Night Brood lasts {aging[AgNone]:0.#} s -> {aging["dur"]:0.#} s with +100% minion duration");
                Rows();
                yield return W();
            }

            // 9. The aura's strength and radius with +100% aura effect and
            //    +100% aura area.
            {
                // A board holding only the aura gem on the trigger cell.
                var board = GbBoard(new[] { (fbS.Id, "endurance-aura") });
                // Marks the aura cell as switched on.
                board.On.Add(fbS.Id);
                ((Character)p).AddEitr(9999f);
                GemPlayer.TestSet(board);
                GemPlayer.Invalidate();
                Rows();
                yield return W(0.4f);

                var circ = GbNode(fbS);
                // A missing node gives 0 and fails str1 > 0.
                float str1 = circ == null ? 0 : GemAuras.Strength(circ);
                float rad1 = circ == null ? 0 : GemAuras.Radius(circ);
                // Aura effect, and area scoped to auras; both apply from the same rows.
                Rows(new Mod(Stat.AuraEffectPct, 1) { Form = Form.Inc },
                    new Mod(Stat.AreaPct, 1) { Form = Form.Inc, Overs = new[] { Subject.Aura } });
                yield return W(0.4f);
                circ = GbNode(fbS);
                float str2 = circ == null ? 0 : GemAuras.Strength(circ);
                float rad2 = circ == null ? 0 : GemAuras.Radius(circ);
                // Both strength and radius must rise above 1.3x; Max keeps a zero radius from
                // dividing by zero.
                Ac(str1 > 0f && str2 / str1 > 1.3f && rad2 / Mathf.Max(0.01f, rad1) > 1.3f,
                    $"Steadfast Circle: strength {str1:0.###} -> {str2:0.###} with +100% aura effect, radius " +
                    $"{rad1:0.##} -> {rad2:0.##} m with +100% aura area");

                // 10. Plague Breath's tick: damage over time, general damage and
                //     a more row.
                {
                    var dmg = new Dictionary<string, float>();
                    (string Tag, Mod? M)[] rows =
                    {
                        (AgNone, null),
                        ("dot", new Mod(Stat.DamagePct, 1) { Form = Form.Inc, Overs = new[] { Subject.Periodic } }),
                        ("inc", new Mod(Stat.DamagePct, 1) { Form = Form.Inc }),
                        ("more", new Mod(Stat.DamagePct, 1) { Form = Form.More }),
                    };
                    foreach (var row in rows)
                    {
                        Rows(row.M.HasValue ? new[] { row.M.Value } : new Mod[0]);
                        yield return W();
                        // Each row set starts from a new 10 poison, so every result is scaled from
                        // the same base by the ref call.
                        HitData.DamageTypes dmgPeriodic = new HitData.DamageTypes { m_poison = 10 };
                        GemCast.Periodic(ref dmgPeriodic, GemCatalog.Find("poison-aura"));
                        dmg[row.Tag] = dmgPeriodic.m_poison;
                    }
                    // The damage-over-time row must exceed 1.3x and match the general row within
                    // 1%, and the more row must give exactly x2.
                    Ac(dmg["dot"] > dmg[AgNone] * 1.3f &&
                        Mathf.Abs(dmg["dot"] - dmg["inc"]) < 0.01f * dmg["inc"] &&
                        Mathf.Abs(dmg["more"] / dmg[AgNone] - 2f) < 0.01f,
                        $"Plague Breath per tick: {dmg[AgNone]:0.##} -> {dmg["dot"]:0.##} with +100% damage over " +
                        $"time = {dmg["inc"]:0.##} with +100% damage; x2 more {dmg["more"]:0.##}");
                }
                Rows();
                // Leaves an empty board for the curse check; the board saved at entry comes back
                // only in finally.
                GemPlayer.TestSet(BoardState.Fresh());
                yield return W();
            }

            // 11. Curse effect: Broken Will's value doubles with +100% curse
            //     effect.
            {
                var curseDef = GemCatalog.Find("curse-enfeeble");
                Rows();
                yield return W();
                // An empty SupportMods means only the stat rows differ between the two reads.
                float baseCurse = Curses.Value(curseDef, 1, new SupportMods(), Progress.Current.Stats);
                Rows(new Mod(Stat.AilmentEffectPct, 1) { Form = Form.Inc, Overs = new[] { Subject.Curse } });
                yield return W();
                float curse = Curses.Value(curseDef, 1, new SupportMods(), Progress.Current.Stats);
                // The curse effect row must exactly double the value, within 0.01.
                Ac(baseCurse > 0f && Mathf.Abs(curse / baseCurse - 2f) < 0.01f,
                    $"Broken Will: {baseCurse * 100f:0.#}% -> {curse * 100f:0.#}% with +100% curse effect");
                Rows();
                yield return W();
            }

            // 12. Branching beside the Circle and the shards: the bearer holds
            //     the Circle's extra projectile chance, the shards read it once
            //     beside the board's own, and the board is cleared afterwards.
            {
                // The aura trigger, Branching, Ice Shards and the hit trigger below the shards,
                // with Branching next to both.
                var board = GbBoard(new[]
                {
                    (GbAt(0, 0).Id, "activate-aura"),
                    (GbAt(1, 0).Id, "extra-projectile"),
                    (GbAt(2, 0).Id, "ice-shards"),
                    (GbAt(2, -1).Id, "activate-hit"),
                });
                // Switches the aura cell on.
                board.On.Add(GbAt(0, 0).Id);
                var rows = new List<Mod>
                {
                    new Mod(Stat.CapacityFlat, 100) { Form = Form.Flat, Overs = new[] { Subject.SkillBoard } },
                    new Mod(Stat.MaxEitrFlat, 3000),
                };
                // Board capacity and maximum eitr are raised before the board goes in, so the
                // four-gem board and the aura have room and eitr.
                Rows(rows.ToArray());
                yield return W(0.4f);
                GemPlayer.TestSet(board);
                GemPlayer.Invalidate();
                ((Character)p).GetMaxEitr();
                ((Character)p).AddEitr(9999f);
                // Called after the board swap and eitr top-up; the 2.5 s wait lets the aura take
                // hold before the stats are recomputed.
                GemAuras.SchemeChanged();
                yield return W(2.5f);
                Progress.Current.RecomputeStats();
                yield return W(0.2f);
                var br = GbNode(GbAt(2, 0));
                // The bearer's extra projectile chance with the Circle held; it must be at least
                // 0.99.
                float mag = Progress.Current.Stats.Get(Stat.AdditionalProjectileChance);
                // own is the total the shards read, got is the board's share; own - got must equal
                // mag - 1, so with mag 1.6 the shards gain exactly 0.6 from the bearer.
                float own = br == null ? -1 : ProjectileMods.Of(GemCast.With(br), Stat.AdditionalProjectileChance, WeaponKind.None);
                float got = br == null ? -1 : br.Mods.Stats.Get(Stat.AdditionalProjectileChance);
                float flat = br == null ? 0 : GemCast.Own(br).MulOf(Stat.BoardDamagePct, Subjects.Of(Subject.Projectile));
                // The shards' factor used in the check: flat must come to about 1/0.85 ≈ 1.176
                // within 0.002.
                float shards = 0.85f;
                Ac(GemAuras.HeldCount > 0 && mag >= 0.99f && Mathf.Abs(own - got - (mag - 1f)) < 0.001f &&
                    Mathf.Abs(flat * shards - 1f) < 0.002f,
                    $"Branching beside the Circle and the shards: the bearer holds +{mag * 100f:0}% from the " +
                    $"Circle, the shards read {own * 100f:0}% = the board's {got * 100f:0}% (the Circle's form " +
                    $"taken back: x{flat:0.###} damage undoes its x{shards:0.##})");
                // Clears the board and reports the change, so the held aura drops before the
                // finally block runs.
                GemPlayer.TestSet(BoardState.Fresh());
                GemAuras.SchemeChanged();
                Rows();
                yield return W(1.6f);
            }
        }
        finally
        {
            // Runs whether the step completes or leaves early.
            GemRuntime.ForceProc = false;
            if (prior != null) GemPlayer.TestSet(BoardState.Parse(prior));
            else GemPlayer.TestSet(BoardState.Fresh());
            // Runs after the board is restored.
            GbKill(foe);
        }

        // Clears the player and rows again once the finally block has run.
        Clear(p);
        Rows();
        // Prints OK when acBad is zero, else the failure count, together with the error text
        // captured since ErrStart.
        Line("  gemowner: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
    }
}
