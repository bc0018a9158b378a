/*
 * Runs a staged in-game check that gem ranks move the numbers they should, advanced one MoveNext
 * at a time. State 1 checks catalog values, descriptions and aura projections directly. Later
 * states run live trials: Ice Shards with extra-projectile support, activate-aura granting
 * projectile chances, On Hit trigger rates, On Block rest and effect-rain radius. Step switches on
 * xou, and each phase ends by calling Pause with the object for xov and the state to resume at.
 * NextShardRank, NextHitRank and NextBlockRank loop over ranks 1 and 5 through the shared xpi, xpj
 * and xpk, and re-enter Step through later states. Fields such as xpj, xpm and xpp mean different
 * things in different phases, so each phase sets them before reading.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private sealed partial class bod : IEnumerator<object>, IDisposable, IEnumerator
        {
            /// <summary>
            /// Runs exactly one Step. If Step throws, returned stays false and the finally block
            /// disposes the enumerator before the exception propagates. A normal false return from
            /// the last state does not dispose here.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                bool returned = false;
                try
                {
                    bool more = Step();
                    returned = true;
                    return more;
                }
                finally
                {
                    if (!returned)
                        ((IDisposable)this).Dispose();
                }
            }

            /// <summary>
            /// Every pause in Step and its helpers goes through here. It stores the object in xov
            /// and the resume state in xou, and always returns true so iteration continues.
            /// </summary>
            private bool Pause(object wait, int state)
            {
                xov = wait;
                xou = state;
                return true;
            }

            private bool Step()
            {
                // Each case first sets xou negative. If its work throws or ends without calling
                // Pause, the next Step falls to default and returns false instead of rerunning the
                // same work.
                switch (xou)
                {
                    case 0:
                        xou = -1;
                        ErrStart();
                        // acBad is zeroed so the closing summary counts only this run's failures.
                        acBad = 0;
                        Clear(p);
                        Rows();
                        p.SetGodMode(true);
                        return Pause(ToArena(p), 1);
                    case 1:
                    {
                        xou = -1;
                        xox = GemPlayer.Raw;
                        xou = -3;
                        // The expected values describe Overflow as the whole part plus one when
                        // the roll falls below the fractional part. For 3.4, roll .39 is below .4,
                        // giving 3+1=4, and roll .41 gives 3. For 0.35, roll .2 gives 0+1=1. Whole
                        // values such as 2 never round up.
                        Ac(ProjectileMods.Overflow(3.4f, 0.39f) == 4
                           && ProjectileMods.Overflow(3.4f, 0.41f) == 3
                           && ProjectileMods.Overflow(2f, 0f) == 2 && ProjectileMods.Overflow(0f, 0f) == 0
                           && ProjectileMods.Overflow(0.35f, 0.2f) == 1,
                           "t2210 ProjectileMods.Overflow: 340% at roll .39 -> 4, at .41 -> 3; 200% -> 2; 0 -> 0; 35% at .2 -> 1");
                        GemDef branching = GemCatalog.Find("extra-projectile");
                        // Rank 1 and rank 5 of the "extra" and "less" parameters are read so the
                        // check below can compare them. Expected: extra rises 2 to 3.4, and less
                        // falls 0.3 to 0.24, which is a factor of 0.8. The 0.0005 tolerance
                        // absorbs float error.
                        float bExtra1 = GemCatalog.Value(branching, "extra", 1);
                        float bExtra5 = GemCatalog.Value(branching, "extra", 5);
                        float bLess1  = GemCatalog.Value(branching, "less", 1);
                        float bLess5  = GemCatalog.Value(branching, "less", 5);
                        Ac(Mathf.Abs(bExtra1 - 2f) < 0.0005f && Mathf.Abs(bExtra5 - 3.4f) < 0.0005f
                           && Mathf.Abs(bLess1 - 0.3f) < 0.0005f && Mathf.Abs(bLess5 - 0.24f) < 0.0005f,
                           $"t2210 Branching: rank 1 {bExtra1 * 100:0}% / {bLess1 * 100:0.#}% less, rank 5 {bExtra5 * 100:0}% / {bLess5 * 100:0.#}% less (expected 200%/30%, 340%/24%)");
                        // The rank 5 description must carry the rank 5 numbers, not the base ones.
                        string bText = GemCatalog.Describe(branching, 5, false);
                        Ac(bText.Contains("+340%") && bText.Contains("24%"),
                           "t2210 Branching rank 5 text: " + bText);
                        (string id, Stat key)[] spread =
                        {
                            ("extra-projectile", Stat.AdditionalProjectileChance),
                            ("chain", Stat.ProjectileChainChance),
                            ("pierce", Stat.ProjectilePierceChance),
                        };
                        // For each projectile gem, the rank 1 and rank 5 "extra" rows must target
                        // the listed stat and go 2 to 3.4. The rank 5 row's head+tail text must
                        // appear verbatim in the full description. A gem supported by it must also
                        // reach 3.4 on that stat. chain is paired with storm-proc, the other two
                        // with ice-shards.
                        foreach ((string id, Stat key) in spread)
                        {
                            GemDef removed = GemCatalog.Find(id);
                            Mod? first = GemCatalog.Row(removed, "extra", 1);
                            Mod? last = GemCatalog.Row(removed, "extra", 5);
                            // A missing row leaves tail empty, and the tail.Length > 0 term below
                            // then makes it a failure.
                            string tail = last.HasValue
                                              ? StatText.DescribeHead(last.Value, null) + StatText.DescribeTail(last.Value)
                                              : "";
                            string whole = GemCatalog.Describe(removed, 5, false);
                            GemInstance instance = new() { Def = removed, Rank = 5 };
                            SupportMods setup = GemBoard.SupportOn(instance, GemCatalog.Find(
                                                                       id == "chain"
                                                                           ? "storm-proc"
                                                                           : "ice-shards"));
                            Ac(first.HasValue && last.HasValue && first.Value.Key == key && last.Value.Key == key
                               && Mathf.Abs(first.Value.Value - 2f) < 0.0005f
                               && Mathf.Abs(last.Value.Value - 3.4f) < 0.0005f
                               && tail.Length > 0 && whole.Contains(tail)
                               && Mathf.Abs(setup.Stats.Get(key) - 3.4f) < 0.0005f,
                               $"t2210 {id}: a row of {key} {(first?.Value ?? 0f) * 100:0}% -> {(last?.Value ?? 0f) * 100:0}%, on the supported gem {setup.Stats.Get(key) * 100:0}%; text «{whole}» carries the attribute line «{tail}»");
                        }
                        Line($"  t2210 Branching rank 1 text: {GemCatalog.Describe(branching, 1, false)}");
                        List<string> stuck = new();
                        // A gem counts as stuck when it has no parameter other than its own "r." +
                        // Id key and is not marked Gifts. The log line prints every other
                        // parameter at rank 1 and at gem.Ranks.
                        foreach (GemDef gem in GemCatalog.All)
                        {
                            if (gem.Params.Where(p => p.Key != "r." + gem.Id).Select(p => p.Key).ToList().Count
                                == 0 && !gem.Gifts)
                                stuck.Add(gem.Id);

                            Line($"  rank {gem.Id}: {string.Join(AgComma, gem.Params.Where(p => p.Key != "r." + gem.Id).Select(pr => $"{pr.Key} {gem.P(pr.Key)} -> {gem.P(pr.Key, gem.Ranks)}"))}");
                        }
                        Ac(stuck.Count == 0, "t2210 every gem has a number its rank moves; dead: [" + string.Join(AgComma, stuck) + "]");
                        (string id, float one, float five)[] steps =
                        {
                            ("activate-hit", 0.25f, 0.35f), ("activate-crit", 0.5f, 0.7f),
                            ("activate-kill-burning", 0.35f, 0.49f), ("activate-kill-bleeding", 0.35f, 0.49f),
                        };
                        // Activation chance must grow by a factor of 1.4 from rank 1 to rank 5:
                        // 0.25 to 0.35, 0.5 to 0.7, 0.35 to 0.49. The cooldown at rank 5 must
                        // equal the unranked P value.
                        foreach ((string id, float one, float five) in steps)
                        {
                            GemDef stepped = GemCatalog.Find(id);
                            float low = GemCatalog.Value(stepped, "chance", 1);
                            float high = GemCatalog.Value(stepped, "chance", 5);
                            Ac(Mathf.Abs(low - one) < 0.0005f && Mathf.Abs(high - five) < 0.0005f
                                                               && Mathf.Approximately(
                                                                   GemCatalog.Value(stepped, "cooldown", 5),
                                                                   stepped.P("cooldown")),
                               $"t2210 {id}: chance {low * 100:0}% -> {high * 100:0}% at rank 5, rest {stepped.P("cooldown"):0.##} s kept");
                        }
                        // The block and parry activators instead need chance exactly 1 at rank 5,
                        // with rank 5 scaling the cooldown by 0.6. A 1 s base becomes 0.6 s.
                        foreach (string id in new[] { "activate-block", "activate-parry" })
                        {
                            GemDef guard = GemCatalog.Find(id);
                            float guardCd = GemCatalog.Value(guard, "cooldown", 5);
                            Ac(Mathf.Approximately(GemCatalog.Value(guard, "chance", 5), 1f)
                               && Mathf.Abs(guardCd - guard.P("cooldown") * 0.6f) < 0.0005f,
                               $"t2210 {id}: always fires; rest {guard.P("cooldown"):0.##} s -> {guardCd:0.##} s at rank 5 (x0.6)");
                        }
                        // activate-aura at (0,0), with wide beside it, is resolved twice on the
                        // same BoardState with the same arguments. Only the rank changes in place,
                        // so the strength gain (more than 35%) comes from rank alone.
                        BoardState guards = GbBoard((GbAt(0, 0).Id, "activate-aura"), (GbAt(1, 0).Id, "wide"));
                        float atone = GemAuras.Strength(GemBoard.Resolve(guards, 99f, 999f, 0f, -1f).Nodes[GbAt(0, 0).Id]);
                        guards.Cells[GbAt(0, 0).Id].Rank = 5;
                        float at5 = GemAuras.Strength(GemBoard.Resolve(guards, 99f, 999f, 0f, -1f).Nodes[GbAt(0, 0).Id]);
                        Ac(at5 > atone * 1.35f,
                           $"t2210 Circle of Gifts: strength {atone:0.###} -> {at5:0.###} at rank 5");
                        GemInstance bOne = new() { Def = branching, Rank = 1 };
                        // The second projected mod of extra-projectile must shrink by a factor of
                        // 0.8 at rank 5, matching the 0.3 to 0.24 drop of "less".
                        Mod[] wasBranching = GemAuras.Projection(bOne, 1f);
                        GemInstance bFive = new() { Def = branching, Rank = 5 };
                        Mod[] nowBranching = GemAuras.Projection(bFive, 1f);
                        Ac(Mathf.Abs(nowBranching[1].Value - wasBranching[1].Value * 0.8f) < 0.0005f,
                           $"t2210 Branching through the Circle: drawback {wasBranching[1].Value:0.###} -> {nowBranching[1].Value:0.###} at rank 5");
                        (string id, Stat key)[] passed =
                        {
                            ("extra-projectile", Stat.AdditionalProjectileChance),
                            ("pierce", Stat.ProjectilePierceChance),
                            ("chain", Stat.ProjectileChainChance),
                        };
                        // Through the projection, each gem's first mod must go 1 to 2.4, which is
                        // one below the 2 to 3.4 of its own row. For chain, the mod must also list
                        // ChainLightning in Overs.
                        foreach ((string id, Stat key) in passed)
                        {
                            GemInstance one = new() { Def = GemCatalog.Find(id), Rank = 1 };
                            Mod was = GemAuras.Projection(one, 1f)[0];
                            GemInstance five = new() { Def = GemCatalog.Find(id), Rank = 5 };
                            Mod now = GemAuras.Projection(five, 1f)[0];
                            Ac(was.Key == key && now.Key == key
                                              && Mathf.Abs(was.Value - 1f) < 0.0005f
                                              && Mathf.Abs(now.Value - 2.4f) < 0.0005f
                                              && (id != "chain" || now.Overs is not null
                                                                && now.Overs.Contains(
                                                                       Subject.ChainLightning)),
                               $"t2210 {id} through the Circle: {was.Key} {was.Value * 100:0}% -> {now.Key} {now.Value * 100:0}%{(now.Overs is null ? "" : " (" + string.Join(AgComma, now.Overs.Select(s => s.ToString()).ToArray()) + ")")}");
                        }
                        // xoy holds the given club and is passed as Weapon on every later Fire
                        // event.
                        xoy = Give(p, "Club");
                        return Pause(Wield(p, xoy, 4f), 2);
                    }
                    case 2:
                        xou = -3;
                        // Three cells in a row, (0,0), (1,0) and (2,0), are kept in xoz, xpa and
                        // xpb. The shard, hit, block and rain boards reuse them.
                        xoz = GbAt(0, 0);
                        xpa = GbAt(1, 0);
                        xpb = GbAt(2, 0);
                        xpc = GbFoe(p, 3f, 0f);
                        return Pause(W(0.6f), 3);
                    case 3:
                        xou = -3;
                        // Without a foe the failure is recorded and the whole shard phase is
                        // skipped, resuming at state 7.
                        if (xpc == null)
                        {
                            Ac(false, "t2210 no greydwarf for the shards");
                            GbKill(xpc);
                            return Pause(W(0.3f), 7);
                        }
                        xow = new();
                        // ForceProc stays on through both shard ranks and is turned off in
                        // NextShardRank once both are done.
                        GemRuntime.ForceProc = true;
                        // These maps are keyed by rank, 1 or 5. xpd holds shots per hit, xpe the
                        // last shot's damage, xpf the ice-shards node's SupportMods, and xpg the
                        // character's AdditionalProjectileChance. xph is that character value
                        // before any shard board is set.
                        xpd = new Dictionary<int, List<int>>();
                        xpe = new Dictionary<int, float>();
                        xpf = new Dictionary<int, SupportMods>();
                        xpg = new Dictionary<int, float>();
                        xph = Progress.Current?.Stats?.Get(Stat.AdditionalProjectileChance) ?? 0f;
                        // xpi lists the ranks to test and xpj indexes into it. The hit and block
                        // phases set up the same pair again.
                        xpi = new[] { 1, 5 };
                        xpj = 0;
                        return NextShardRank();
                    case 4:
                        xou = -3;
                        // Runs after the rank's board has settled. It records the mods on the
                        // ice-shards node at xpa and recomputes character stats, so xpg can show
                        // whether the support leaked onto the character. It then starts this
                        // rank's shot list.
                        xpf[xpk] = GemPlayer.Scheme.Nodes[xpa.Id].Mods;
                        Progress.Current?.RecomputeStats();
                        xpg[xpk] = Progress.Current?.Stats?.Get(Stat.AdditionalProjectileChance) ?? 0f;
                        xpl = xpd[xpk] = new List<int>();
                        xpm = 0;
                        return ShardShots();
                    case 5:
                        xou = -3;
                        // A pause from inside ShardShots' loop skips the loop's own increment, so
                        // it is added here before the loop resumes.
                        xpm++;
                        return ShardShots();
                    case 6:
                        xou = -3;
                        xpl = null;
                        // All 60 hits for this rank are done, so the next rank index is taken.
                        xpj++;
                        return NextShardRank();
                    case 7:
                    {
                        xou = -3;
                        Mod capacity = new(Stat.CapacityFlat, 100f, false)
                        {
                            Form = Form.Flat,
                            Overs = new[] { Subject.SkillBoard },
                        };
                        // The flat capacity mod over SkillBoard and the MaxEitrFlat mod are passed
                        // to Rows before state 8 sets the four-gem board.
                        Rows(capacity, new Mod(Stat.MaxEitrFlat, 3000f, false));
                        return Pause(W(0.5f), 8);
                    }
                    case 8:
                    {
                        xou = -3;
                        // xpn wraps BowChains and falls back to zeros when stats are null, so the
                        // baseline and later readings use one call. It yields arrow average, chain
                        // average, minimum and maximum.
                        xpn = set => set?.BowChains() ?? (0f, 0f, 0, 0);
                        StatSet stats = Progress.Current?.Stats;
                        // Baselines are taken before the activate-aura board. xpj is reused here
                        // to hold the Chain Lightning target count, no longer a rank index.
                        xph = stats?.Get(Stat.AdditionalProjectileChance) ?? 0f;
                        xpo = stats?.Get(Stat.ExtraProjectiles) ?? 0f;
                        xpp = stats?.Get(Stat.ProjectilePierceChance) ?? 0f;
                        xpj = ChainLightning.Targets(stats, false);
                        xpq = xpn(stats);
                        // activate-aura sits at (0,0) with extra-projectile, pierce and chain on
                        // neighbouring cells. The three are raised to rank 5 and the aura cell is
                        // switched on through On.
                        BoardState gifts = GbBoard((GbAt(0, 0).Id, "activate-aura"),
                                                   (GbAt(1, 0).Id, "extra-projectile"),
                                                   (GbAt(0, 1).Id, "pierce"), (GbAt(-1, 1).Id, "chain"));
                        foreach (Cell c in new[] {GbAt(1, 0), GbAt(0, 1), GbAt(-1, 1)})
                            gifts.Cells[c.Id].Rank = 5;
                        gifts.On.Add(GbAt(0, 0).Id);
                        GemPlayer.TestSet(gifts);
                        GemPlayer.Invalidate();
                        p.GetMaxEitr();
                        p.AddEitr(9999f);
                        GemAuras.SchemeChanged();
                        return Pause(W(2.5f), 9);
                    }
                    case 9:
                    {
                        xou = -3;
                        Progress.Current?.RecomputeStats();
                        StatSet stats = Progress.Current?.Stats;
                        // Each stat is read as its gain over the baseline, so the character's own
                        // values cancel out.
                        float addP = (stats?.Get(Stat.AdditionalProjectileChance) ?? 0f) - xph;
                        float extraP = (stats?.Get(Stat.ExtraProjectiles) ?? 0f) - xpo;
                        float pierceP = (stats?.Get(Stat.ProjectilePierceChance) ?? 0f) - xpp;
                        // Chain chance is read with ChainLightning required, the subject the chain
                        // projection lists in Overs.
                        float chainP = stats?.Get(Stat.ProjectileChainChance,
                                                  Subjects.Of(new[] { Subject.ChainLightning })
                                                          .Require(Subject.ChainLightning, Subject.None))
                                    ?? 0f;
                        string state = GemPlayer.Scheme.Nodes.TryGetValue(GbAt(0, 0).Id, out Node nd)
                                           ? nd.State.ToString()
                                           : AgNone;
                        // Each chance must rise by 2.4, the rank 5 projection value, while the
                        // flat ExtraProjectiles count stays unchanged.
                        Ac(GemAuras.HeldCount > 0 && Mathf.Abs(addP - 2.4f) < 0.0005f
                                                  && Mathf.Abs(pierceP - 2.4f) < 0.0005f
                                                  && Mathf.Abs(chainP - 2.4f) < 0.0005f
                                                  && Mathf.Abs(extraP) < 0.0005f,
                           $"t2210 Circle of Gifts in the game ({state}, {GemAuras.HeldCount} held): +{addP * 100:0}% AdditionalProjectileChance, +{pierceP * 100:0}% ProjectilePierceChance, +{chainP * 100:0}% ProjectileChainChance with Chain Lightning, ExtraProjectiles +{extraP:0.##} (expected 240% each, no flat count)");
                        (float arrows, float chain, int min, int max) chains = xpn(stats);
                        // The arrow average must rise by 2.4 within 0.12 to allow for random
                        // draws.
                        Ac(Mathf.Abs(chains.arrows - xpq.Item1 - 2.4f) < 0.12f,
                           $"t2210 Circle Branching on a bow: additional arrows average {xpq.Item1:0.##} -> {chains.arrows:0.##} over {2000} draws (expected +2.4)");
                        // A 2.4 chance always adds its whole part 2, plus one more on a winning
                        // roll. With a baseline of 3 targets, chains must span 5..6, and Targets
                        // must report 5, the whole-part count.
                        Ac(Mathf.Abs(chains.chain - xpq.Item2 - 2.4f) < 0.12f && chains.min == xpj + 2 &&
                           chains.max == xpj + 3 && ChainLightning.Targets(stats, false) == xpj + 2,
                           $"t2210 Circle Leap on Chain Lightning: {chains.min}..{chains.max} enemies, average {xpq.Item2:0.##} -> {chains.chain:0.##} (the text: {xpj} -> {ChainLightning.Targets(stats, false)})");
                        // A fresh board is set and the aura is told the scheme changed, so the
                        // next phase starts without the aura.
                        GemPlayer.TestSet(BoardState.Fresh());
                        GemAuras.SchemeChanged();
                        Rows();
                        return Pause(W(1.6f), 10);
                    }
                    case 10:
                        xou = -3;
                        xpn = null;
                        xpr = GbFoe(p, 3f, 0f);
                        return Pause(W(0.5f), 11);
                    case 11:
                        xou = -3;
                        // Without a foe the On Hit phase is skipped, resuming at state 14.
                        if (xpr == null)
                        {
                            Ac(false, "t2210 no greydwarf for the chance");
                            GbKill(xpr);
                            return Pause(W(0.3f), 14);
                        }
                        // NoRest stays on for both hit ranks and is turned off in NextHitRank.
                        GemRuntime.NoRest = true;
                        xpg = new Dictionary<int, float>();
                        xpi = new[] { 1, 5 };
                        xpj = 0;
                        return NextHitRank();
                    case 12:
                        xou = -3;
                        // xpm now holds the Triggered count before this rank's hits, so only new
                        // triggers are counted.
                        xpm = GemRuntime.Triggered;
                        xps = 0;
                        return HitShots();
                    case 13:
                        xou = -3;
                        xps++;
                        return HitShots();
                    case 14:
                        xou = -3;
                        xpr = null;
                        xpr = GbFoe(p, 2.5f, 0f);
                        return Pause(W(0.5f), 15);
                    case 15:
                        xou = -3;
                        // Without a foe the On Block phase is skipped, resuming at state 18.
                        if (xpr == null)
                        {
                            Ac(false, "t2210 no greydwarf for the block");
                            GbKill(xpr);
                            return Pause(W(0.3f), 18);
                        }
                        xpt = new Dictionary<int, int>();
                        xpi = new[] { 1, 5 };
                        xpj = 0;
                        return NextBlockRank();
                    case 16:
                        xou = -3;
                        xpm = GemRuntime.Triggered;
                        // xpp is reused as a deadline 0.8 s ahead. Blocks fires until Time.time
                        // reaches it.
                        xpp = Time.time + 0.8f;
                        return Blocks();
                    case 17:
                        xou = -3;
                        return Blocks();
                    case 18:
                    {
                        xou = -3;
                        xpr = null;
                        // xpu keeps the effect-rain definition only for the base radius in the
                        // final message.
                        xpu = GemCatalog.Find("effect-rain");
                        BoardState rains = GbBoard((xoz.Id, "effect-rain"));
                        rains.On.Add(xoz.Id);
                        p.AddEitr(200f);
                        GemPlayer.TestSet(rains);
                        return Pause(W(0.3f), 19);
                    }
                    case 19:
                    {
                        xou = -3;
                        // The rank 1 radius is stored in xpp. A new BoardState at rank 5 is then
                        // built and set.
                        xpp = GemPlayer.Scheme.Nodes.TryGetValue(xoz.Id, out Node nd)
                                   ? GemAuras.Radius(nd)
                                   : 0f;
                        BoardState rains = GbBoard((xoz.Id, "effect-rain"));
                        rains.On.Add(xoz.Id);
                        rains.Cells[xoz.Id].Rank = 5;
                        GemPlayer.TestSet(rains);
                        return Pause(W(0.3f), 20);
                    }
                    case 20:
                    {
                        xou = -3;
                        float big = GemPlayer.Scheme.Nodes.TryGetValue(xoz.Id, out Node nd)
                                        ? GemAuras.Radius(nd)
                                        : 0f;
                        // The radius must scale by 1.4 from rank 1 to rank 5 within 1%; for
                        // example, 5 m becomes 7 m.
                        Ac(xpp > 0f && Mathf.Abs(big / xpp - 1.4f) < 0.01f,
                           $"t2210 Rain Underfoot radius in the game: {xpp:0.##} m at rank 1, {big:0.##} m at rank 5 (base {xpu.P("radius"):0.##} m)");
                        // References held across phases are released and the character is reset.
                        // The summary line reports the failure count, then false ends the
                        // enumeration.
                        xpu = null;
                        xoy = null;
                        xoz = xpa = xpb = null;
                        xpc = null;
                        xpv();
                        Clear(p);
                        Rows();
                        Line("  gemranks: " + (acBad != 0 ? acBad + " FAIL(s)" : "OK") + "; errors: " + ErrStop());
                        return false;
                    }
                    // Negative states, left by a step that ended without calling Pause, stop here.
                    default:
                        return false;
                }
            }

            /// <summary>
            /// While ranks remain, this sets the next rank's board and pauses to state 4. Once both
            /// ranks are done, it runs the in-game Ice Shards checks and moves on to state 7.
            /// </summary>
            private bool NextShardRank()
            {
                if (xpj < xpi.Length)
                {
                    xpk = xpi[xpj];
                    // activate-hit, ice-shards and extra-projectile sit in a row. Only the
                    // extra-projectile rank varies between the two passes.
                    BoardState iron = GbBoard((xoz.Id, "activate-hit"), (xpa.Id, "ice-shards"), (xpb.Id, "extra-projectile"));
                    iron.Cells[xpb.Id].Rank = xpk;
                    GemPlayer.TestSet(iron);
                    return Pause(W(0.2f), 4);
                }
                xpi = null;
                GemRuntime.ForceProc = false;
                // The shot counts are compared against the ice-shards count. At rank 1 the chance
                // is 2.0, with no fraction, so every cast adds exactly 2. At rank 5, 3.4 adds 3 or
                // 4, averaging 3.4 within 0.2; a base of 3 gives 6..7, averaging 6.4.
                xow.baseCount = Mathf.RoundToInt(GemCatalog.Find("ice-shards").P("count"));
                float cold = (float)xpd[1].Average();
                float hot = (float)xpd[5].Average();
                Ac(xpd[1].All(xow.riw),
                   $"t2210 Branching rank 1 in the game: Ice Shards loosed {xpd[1].Min()}..{xpd[1].Max()}, average {cold:0.##} over {xpd[1].Count} casts (expected always {xow.baseCount + 2})");
                Ac(xpd[5].Min() >= xow.baseCount + 3 && xpd[5].Max() <= xow.baseCount + 4 &&
                   Mathf.Abs(hot - (xow.baseCount + 3.4f)) < 0.2f,
                   $"t2210 Branching rank 5 in the game: Ice Shards loosed {xpd[5].Min()}..{xpd[5].Max()}, average {hot:0.##} over {xpd[5].Count} casts (expected {xow.baseCount + 3}..{xow.baseCount + 4}, average {xow.baseCount + 3.4f:0.#})");
                // The gem's own chance must be 2 at rank 1 and 3.4 at rank 5. The character's
                // value must equal the baseline xph at both ranks, so the bonus stays on the
                // supported gem.
                float colda = ProjectileMods.Of(xpf[1].Stats, Stat.AdditionalProjectileChance, WeaponKind.None);
                float hota = ProjectileMods.Of(xpf[5].Stats, Stat.AdditionalProjectileChance, WeaponKind.None);
                Ac(Mathf.Abs(colda - 2f) < 0.0005f && Mathf.Abs(hota - 3.4f) < 0.0005f &&
                   Mathf.Abs(xpg[1] - xph) < 0.0005f && Mathf.Abs(xpg[5] - xph) < 0.0005f,
                   $"t2210 Branching on Ice Shards: AdditionalProjectileChance {colda * 100:0}% at rank 1, {hota * 100:0}% at rank 5 on the gem; the character's own {xph * 100:0}% -> {xpg[1] * 100:0}% / {xpg[5] * 100:0}% (unchanged)");
                // DamageMore of 0.7 and 0.76 is 1 − 0.3 and 1 − 0.24. Per-shard damage must then
                // grow by 0.76 / 0.7 ≈ 1.0857 within 0.01, and xpe[1] > 0 keeps the ratio
                // meaningful.
                Ac(Mathf.Abs(xpf[1].DamageMore - 0.7f) < 0.0005f && Mathf.Abs(xpf[5].DamageMore - 0.76f) < 0.0005f
                                                                  && xpe[1] > 0f && Mathf.Abs(xpe[5] / xpe[1] -
                                                                      1.0857143f) < 0.01f,
                   $"t2210 Branching damage: x{xpf[1].DamageMore:0.###} at rank 1, x{xpf[5].DamageMore:0.###} at rank 5; a shard carries {xpe[1]:0.##} -> {xpe[5]:0.##} (x{xpe[5] / Mathf.Max(0.001f, xpe[1]):0.###}, expected x{1.0857143f:0.###})");
                xow = null;
                xpd = null;
                xpe = null;
                xpf = null;
                xpg = null;
                GbKill(xpc);
                return Pause(W(0.3f), 7);
            }

            /// <summary>
            /// Fires hits 0..59 at xpc and records each hit's change in GemRuntime.Shots. After
            /// every tenth hit it pauses to state 5, which resumes the loop. After the last hit it
            /// stores the rank's shot damage and pauses to state 6.
            /// </summary>
            private bool ShardShots()
            {
                for (; xpm < 60; xpm++)
                {
                    int before = GemRuntime.Shots;
                    // The Action value is 900000 + rank·1000 + hit index; rank 5, hit 59 gives
                    // 905059. Because the index stays below 1000, every hit of both ranks gets a
                    // distinct Action.
                    GemRuntime.Fire(new()
                    {
                        Kind = TriggerEvent.Hit, Target = xpc, Pos = xpc.GetCenterPoint(),
                        Weapon = xoy, Action = 900000 + xpk * 1000 + xpm, HasHit = true,
                        HitDamage = new HitData.DamageTypes { m_blunt = 10f },
                    });
                    xpl.Add(GemRuntime.Shots - before);
                    if (xpm % 10 == 9)
                        return Pause(W(0.15f), 5);
                }
                xpe[xpk] = GemRuntime.LastShotDamage;
                return Pause(W(0.5f), 6);
            }

            /// <summary>
            /// Sets activate-hit at the tested rank, with parry-heal beside it, and pauses to state
            /// 12. After both ranks it checks the measured trigger rates.
            /// </summary>
            private bool NextHitRank()
            {
                if (xpj < xpi.Length)
                {
                    xpk = xpi[xpj];
                    BoardState iron = GbBoard((xoz.Id, "activate-hit"), (xpa.Id, "parry-heal"));
                    iron.Cells[xoz.Id].Rank = xpk;
                    GemPlayer.TestSet(iron);
                    return Pause(W(0.2f), 12);
                }
                xpi = null;
                GemRuntime.NoRest = false;
                // Rates must land within LumAbsFloor of 0.25 and 0.35, and rank 5 must also be
                // strictly higher.
                Ac(Mathf.Abs(xpg[1] - 0.25f) < LumAbsFloor && Mathf.Abs(xpg[5] - 0.35f) < LumAbsFloor &&
                   xpg[5] > xpg[1],
                   $"t2210 On Hit in the game: triggered {xpg[1] * 100:0.#}% of {600} hits at rank 1, {xpg[5] * 100:0.#}% at rank 5 (expected 25% and 35%)");
                xpg = null;
                GbKill(xpr);
                return Pause(W(0.3f), 14);
            }

            /// <summary>
            /// Fires 600 hits and pauses to state 13 after every fiftieth, which adds the skipped
            /// loop increment. The Action scheme, 800000 + rank·10000 + index, stays distinct
            /// because the index stays below 10000.
            /// </summary>
            private bool HitShots()
            {
                for (; xps < 600; xps++)
                {
                    GemRuntime.Fire(new()
                    {
                        Kind = TriggerEvent.Hit, Target = xpr, Pos = xpr.GetCenterPoint(), Weapon = xoy,
                        Action = 800000 + xpk * 10000 + xps, HasHit = true,
                        HitDamage = new HitData.DamageTypes { m_blunt = 1f },
                    });
                    if (xps % 50 == 49)
                        return Pause(null, 13);
                }
                // The rate is new triggers over 600 hits; 150 triggers gives 0.25.
                xpg[xpk] = (GemRuntime.Triggered - xpm) / 600f;
                xpj++;
                return NextHitRank();
            }

            /// <summary>
            /// Same rank loop as NextHitRank, with activate-block instead; it pauses to state 16.
            /// </summary>
            private bool NextBlockRank()
            {
                if (xpj < xpi.Length)
                {
                    xpk = xpi[xpj];
                    BoardState pike = GbBoard((xoz.Id, "activate-block"), (xpa.Id, "parry-heal"));
                    pike.Cells[xoz.Id].Rank = xpk;
                    GemPlayer.TestSet(pike);
                    return Pause(W(0.2f), 16);
                }
                xpi = null;
                // In the 0.8 s window, a 1 s rest allows only the first trigger. A 0.6 s rest
                // allows a second one near 0.6 s, so 1 and 2 are expected.
                Ac(xpt[1] == 1 && xpt[5] == 2,
                   $"t2210 On Block in the game: {xpt[1]} trigger(s) in 0.8 s at rank 1 (rest 1 s), {xpt[5]} at rank 5 (rest 0.6 s); expected 1 and 2");
                xpt = null;
                GbKill(xpr);
                return Pause(W(0.3f), 18);
            }

            /// <summary>
            /// Until the deadline, fires one Block event, with xpr as both attacker and target, per
            /// pause to state 17. After the deadline it stores this rank's new trigger count and
            /// moves to the next rank.
            /// </summary>
            private bool Blocks()
            {
                if (Time.time < xpp)
                {
                    GemRuntime.Fire(new()
                    {
                        Kind = TriggerEvent.Block, Attacker = xpr, Target = xpr, Pos = xpr.transform.position,
                        Incoming = new HitData.DamageTypes { m_blunt = 5f }, HasIncoming = true, Weapon = xoy,
                    });
                    return Pause(W(0.05f), 17);
                }
                xpt[xpk] = GemRuntime.Triggered - xpm;
                xpj++;
                return NextBlockRank();
            }
        }
    }
}
