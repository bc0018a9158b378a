/*
 * Runs one coroutine step of the in-game self-test that puts each fused creature modifier beside a
 * creature carrying the same two parts unfused. Each fusion section spawns its creatures, waits
 * for them to settle and strikes or hits them through the Jug helpers, then compares counters on
 * RarityMods4.Strikes, ZDO keys and creature stats. Every check goes through Jes, which receives
 * the shared bad counter by ref. Test overrides on Tunables and ModifierTuning are set for a
 * section and reset to null after it. The creatures are removed with JugQuit, and the step ends by
 * restoring the player and printing a summary.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>
    /// Meant to be driven as a coroutine: each yield return W(...) waits before the next check, so
    /// effects that appear later can be observed. The ErrStart call at the top and the ErrStop call
    /// at the end bracket the whole run. Problems are counted in bad, and the final line prints OK
    /// only when that count is zero.
    /// </summary>
    private static IEnumerator ModMergeStrikesStep(Player p)
    {
        ErrStart();
        var bad = 0;
        var made = new List<GameObject>();
        // Starts from a clean player with no food, then recomputes food so that food bonuses from
        // earlier steps do not carry over. God mode keeps the player alive through the many
        // creature strikes below.
        Clear(p);
        p.ClearFood();
        Effects.RecomputeFood(p);
        p.SetGodMode(true);
        // Flattens the facing to the ground plane so fwd and -fwd mean strictly front and back of
        // a creature. If the player looked straight up or down, the flattened vector would be near
        // zero, and Unity's Normalize would leave it at zero.
        var fwd = p.transform.forward; fwd.y = 0f; fwd.Normalize();
        var right = Vector3.Cross(Vector3.up, fwd);
        p.transform.rotation = Quaternion.LookRotation(fwd);
        p.SetLookDir(fwd);
        // The start position is kept so the player can be put back with RcPut after being thrown,
        // and again at the end.
        var start = p.transform.position;
        // spot is passed by ref through every Jug helper, Feed and the guard helpers, so each call
        // sees the value the call before it left.
        var spot = 0;

        // Checks the hint text of every fusion in Strikes.BuiltHere. Each fusion must be built,
        // and the last line of its hint must start with the localized "New" label followed by a
        // colon. The hint must not contain any curly brace.
        foreach (var f in RarityMods4.Strikes.BuiltHere)
        {
            var fuse = RarityFusion.Of(f);
            var tail = fuse.Hint.Split('\n').Last();
            Jes(fuse.Built && tail.StartsWith(L.Id("fuse.new", "New") + ":")
                && fuse.Hint.IndexOf('{') < 0 && fuse.Hint.IndexOf('}') < 0,
                fuse.Name + " - " + tail, ref bad);
        }

        Line("  -- Juggernaut");
        // jugA carries Armored and Steadfast as separate parts. jugB carries the Juggernaut fusion
        // with no loose parts. The rest of the section compares the two.
        var jugA = JugSpawn(RarityFusion.Fuse.None, RarityMods.Mod.Armored | RarityMods.Mod.Steadfast,
            5f, false, ref spot);
        var jugB = JugSpawn(RarityFusion.Fuse.Juggernaut, RarityMods.Mod.None, 5f, false,
            ref spot);
        if (jugA == null || jugB == null) { Jes(false, "no creatures", ref bad); }
        else
        {
            // The turn speeds are read right after spawning, before the first wait, and serve as
            // the baseline for every turn check below.
            var turn0 = jugB.m_turnSpeed;
            var turnRun0 = jugB.m_runTurnSpeed;
            var limit = Tunables.Of("juggernaut.turn");

            yield return W(0.8f);

            // Checks that the fusion fills a single slot while RarityMods.On still reports both
            // parts as active.
            Jes(RarityFusion.Has(jugB, RarityFusion.Fuse.Juggernaut)
                && RarityFusion.Slots(jugB).Count == 1, "one slot, both parts on: "
                + RarityMods.Names(RarityMods.On(jugB)), ref bad);

            // Without the fusion, both front and back hits must give a stagger duration above
            // zero. backDur is kept as the reference for the fused creature's hit from behind.
            var frontDur = JugHit(jugA, fwd, ref spot);
            var backDur = JugHit(jugA, -fwd, ref spot);
            Jes(frontDur > 0f && backDur > 0f, "Armored + Steadfast without the fusion stagger from both sides: "
                + Val(frontDur) + " / " + Val(backDur), ref bad);
            // The clang counter is read before the front hit, so the check expects exactly one new
            // clang from that hit.
            var clangs0 = RarityMods4.Strikes.Clangs;
            var dushA = JugHit(jugB, fwd, ref spot);
            Jes(dushA == 0f && RarityMods4.Strikes.Clangs == clangs0 + 1,
                "from the front a blow adds no stagger and rings off: " + Val(dushA)
                + ", clangs +" + (RarityMods4.Strikes.Clangs - clangs0), ref bad);
            var dushB = JugHit(jugB, -fwd, ref spot);
            // The stagger from behind may differ from the plain one by 5% plus 0.01. For example,
            // a backDur of 2.0 allows a dushB between 1.89 and 2.11.
            Jes(dushB > 0f && Mathf.Abs(dushB - backDur) <= backDur * 0.05f + 0.01f,
                "from behind it staggers by Steadfast's rule: " + Val(dushB) + " (plain "
                + Val(backDur) + ")", ref bad);

            // Two cases. If the starting turn speed is already at or below the limit, it must be
            // unchanged. Otherwise the turn speed must equal the limit and the run turn speed must
            // not exceed it. For example, a start of 300 with a limit of 90 must end at 90.
            Jes(turn0 <= limit ? Mathf.Approximately(jugB.m_turnSpeed, turn0)
                : Mathf.Approximately(jugB.m_turnSpeed, limit) && jugB.m_runTurnSpeed <= limit + 0.01f,
                "it turns slowly: " + Val(turn0) + " -> " + Val(jugB.m_turnSpeed)
                + " deg/s (limit " + Val(limit) + ")", ref bad);
            // jugA is compared with jugB's starting turn speed, so the check expects both spawns
            // to begin with equal turn speeds.
            Jes(Mathf.Approximately(jugA.m_turnSpeed, turn0),
                "the parts alone turn as they did: " + Val(jugA.m_turnSpeed), ref bad);

            // Raises the limit to 500 above the creature's own turn speed and waits, so the clamp
            // must release and the original speed must return. Passing null afterwards removes the
            // override.
            Tunables.TestSet("juggernaut.turn", turn0 + 500f);
            yield return W(0.4f);
            Jes(Mathf.Approximately(jugB.m_turnSpeed, turn0),
                "a limit above its own turn changes nothing: " + Val(jugB.m_turnSpeed), ref bad);
            Tunables.TestSet("juggernaut.turn", null);
            // Setting the mods to Armored alone drops Steadfast, which breaks the fusion. The turn
            // speeds must then return to their baseline, and a front hit must stagger again.
            RarityMods.Set(jugB, RarityMods.Mod.Armored);
            JugRefresh(jugB);
            yield return W(0.5f);
            Jes(!RarityFusion.Has(jugB, RarityFusion.Fuse.Juggernaut)
                && Mathf.Approximately(jugB.m_turnSpeed, turn0)
                && Mathf.Approximately(jugB.m_runTurnSpeed, turnRun0),
                "a part lost: no fusion, the turn is back: " + Val(jugB.m_turnSpeed), ref bad);
            Jes(JugHit(jugB, fwd, ref spot) > 0f, "and it staggers from the front again", ref bad);
        }
        // The creatures are removed whether or not spawning succeeded, so JugQuit may receive
        // null. The locals are then cleared.
        JugQuit(jugA, ref spot);
        JugQuit(jugB, ref spot);
        jugA = null; jugB = null;

        Line("  -- Colossus");
        // Spawned with the Colossus fusion; the true flag differs from the other sections. The
        // check that follows expects Colossus to contain Juggernaut as a chain inside one slot.
        var colossus = JugSpawn(RarityFusion.Fuse.Colossus, RarityMods.Mod.None, 3f, true, ref spot);
        if (colossus == null) { Jes(false, "no creature", ref bad); }
        else
        {
            yield return W(0.8f);
            Jes(RarityFusion.Has(colossus, RarityFusion.Fuse.Colossus)
                && RarityFusion.Has(colossus, RarityFusion.Fuse.Juggernaut)
                && RarityFusion.Slots(colossus).Count == 1, "a chain: Colossus holds Juggernaut whole, one slot - "
                + RarityFusion.Names(colossus), ref bad);
            var cap = colossus.GetMaxHealth();
            var lim = Tunables.Of("colossus.every");
            var r0 = RarityMods4.Strikes.Rebounds;
            var whereP = p.transform.position;
            // A blow of five times the maximum health must be cut to the Unbreakable cap, allowing
            // 0.5 for rounding. For example, with a cap of 1000 and an UnbreakableCap of 0.25, the
            // loss must lie between 0 and 250.5. That same capped blow must add exactly one
            // rebound.
            JugHitDmg(colossus, fwd, cap * 5f, false, ref spot);
            var lost = cap - colossus.GetHealth();
            Jes(lost > 0f && lost <= cap * RarityMods.UnbreakableCap + 0.5f,
                "Unbreakable still cuts the blow to its limit: lost " + Val(lost) + " of " + Val(cap), ref bad);
            Jes(RarityMods4.Strikes.Rebounds == r0 + 1,
                "the blow that ran into the limit rebounds: +" + (RarityMods4.Strikes.Rebounds - r0), ref bad);
            yield return W(0.6f);
            // Measures how far the player moved along -fwd, the direction away from the creature's
            // front, during the wait. It must be more than 0.8 m.
            var thrown = Vector3.Dot(p.transform.position - whereP, -fwd);
            Jes(thrown > 0.8f, "the attacker is thrown back: " + Val(thrown) + " m", ref bad);
            RcPut(p, start); JugClear(ref spot);
            // Restores full health so each later capped blow starts from the same point.
            colossus.SetHealth(cap);

            // Waits at least the colossus.every interval, with a floor of 0.1 s, so the rebound
            // cooldown from the first blow has expired. All the checks below count from the new
            // r0.
            yield return W(Mathf.Max(0.1f, lim));
            r0 = RarityMods4.Strikes.Rebounds;
            // Each of these must add no rebound: a blow below the cap, a capped blow from behind,
            // and a capped shot (true flag).
            JugHitDmg(colossus, fwd, cap * 0.05f, false, ref spot);
            Jes(RarityMods4.Strikes.Rebounds == r0, "a blow under the limit throws nobody", ref bad);
            JugHitDmg(colossus, -fwd, cap * 5f, false, ref spot);
            colossus.SetHealth(cap);
            Jes(RarityMods4.Strikes.Rebounds == r0, "from behind the limit holds, but nobody is thrown", ref bad);
            JugHitDmg(colossus, fwd, cap * 5f, true, ref spot);
            colossus.SetHealth(cap);
            Jes(RarityMods4.Strikes.Rebounds == r0, "a shot is not thrown back", ref bad);
            // The first capped melee blow from the front adds one rebound. A second one at once
            // must not add another, because it falls within the interval.
            JugHitDmg(colossus, fwd, cap * 5f, false, ref spot);
            colossus.SetHealth(cap);
            Jes(RarityMods4.Strikes.Rebounds == r0 + 1, "the next blow in melee from the front is", ref bad);
            JugHitDmg(colossus, fwd, cap * 5f, false, ref spot);
            colossus.SetHealth(cap);
            Jes(RarityMods4.Strikes.Rebounds == r0 + 1,
                "not twice within " + Val(lim) + " s", ref bad);

            yield return W(0.6f);
            RcPut(p, start); JugClear(ref spot);
        }
        JugQuit(colossus, ref spot); colossus = null;

        Line("  -- Frenzy");
        // The frenzy.lasts override of 30 keeps the stacks from decaying while the section runs.
        // It is dropped to 1 later to test cooling.
        Tunables.TestSet("frenzy.lasts", 30f);
        var lur = JugSpawn(RarityFusion.Fuse.None,
            RarityMods.Mod.Furious | RarityMods.Mod.Quickened, 5f, false, ref spot);
        var had = JugSpawn(RarityFusion.Fuse.Frenzy, RarityMods.Mod.None, 5f, false, ref spot);
        if (lur == null || had == null) { Jes(false, "no creatures", ref bad); }
        else
        {
            yield return W(0.8f);
            var zHad = had.m_nview.GetZDO();
            var stacks = Mathf.RoundToInt(Tunables.Of("frenzy.stacks"));
            var rate = Tunables.Of("frenzy.rate");
            // The expected knob values are fixed at 3 stacks and 0.15 per stack. The arithmetic in
            // the later checks relies on them.
            Jes(stacks == 3 && Mathf.Approximately(rate, 0.15f),
                "knobs: " + stacks + " blows, " + Val(rate * 100f) + "% each", ref bad);
            // ResetGuard lowers any guard before the strikes, so they land as plain hits.
            ResetGuard(ref spot);
            // Without the fusion, a landed strike must leave FrenzyKey at 0 in the ZDO and the
            // attack rate multiplier at exactly 1.
            JugStrike(lur, 1f, ref spot);
            Jes(lur.m_nview.GetZDO().GetInt(RarityMods4.Strikes.FrenzyKey, 0) == 0
                && RarityMods4.Strikes.FrenzyRate(lur) == 1f,
                "Furious + Quickened without the fusion do not gather frenzy", ref bad);
            JugStrike(had, 1f, ref spot);
            Jes(zHad.GetInt(RarityMods4.Strikes.FrenzyKey, 0) == 1,
                "a landed blow: one in the ZDO - " + zHad.GetInt(RarityMods4.Strikes.FrenzyKey, 0), ref bad);

            yield return W(0.1f);
            var bear = RarityMods4.Strikes.Bearer.Of(had);
            // After one stack, the rate must be 1 + rate, which is 1.15 with the knob at 0.15. The
            // Bearer must also show the heat look.
            Jes(bear != null && bear.Stacks == 1
                && Mathf.Approximately(RarityMods4.Strikes.FrenzyRate(had), 1f + rate)
                && bear.HasHeat, "the next blow is quicker and it reddens: x"
                + Val(RarityMods4.Strikes.FrenzyRate(had)) + ", look "
                + (bear != null && bear.HasHeat), ref bad);
            // Makes stacks + 1 further strikes, four with the knobs at their default. The count
            // must stop at stacks, so the rate must be 1 + 3 × 0.15 = 1.45.
            for (var pu = 0; pu < stacks + 1; pu++) JugStrike(had, 1f, ref spot);
            yield return W(0.1f);
            Jes(zHad.GetInt(RarityMods4.Strikes.FrenzyKey, 0) == stacks
                && Mathf.Approximately(RarityMods4.Strikes.FrenzyRate(had), 1f + stacks * rate),
                "no more than " + stacks + ": " + zHad.GetInt(RarityMods4.Strikes.FrenzyKey, 0) + ", x"
                + Val(RarityMods4.Strikes.FrenzyRate(had)), ref bad);

            // Gives the player a buckler, or a wooden shield if that fails, because the block and
            // parry checks need a blocker in hand. Stamina is refilled so the blocks do not fail
            // for lack of it.
            var buckler = Give(p, "ShieldBronzeBuckler") ?? Give(p, "ShieldWood");
            if (buckler != null) p.EquipItem(buckler);
            yield return W(ArenaBumpsMax);
            p.AddStamina(p.GetMaxStamina());
            if (p.GetCurrentBlocker() == null)
            { Jes(false, "no shield in hand for the parry", ref bad); }
            else
            {
                // Calls Parried directly. The check after the next two strikes expects exactly 2,
                // so it expects this call to clear the stored count.
                RarityMods4.Strikes.Parried(had);
                for (var pu = 0; pu < 2; pu++) JugStrike(had, 1f, ref spot);
                Jes(zHad.GetInt(RarityMods4.Strikes.FrenzyKey, 0) == 2,
                    "two blows again: " + zHad.GetInt(RarityMods4.Strikes.FrenzyKey, 0), ref bad);
                // A held guard (RaiseGuard(1f)) must block the strike, leaving the count at 2,
                // neither raised nor cleared.
                RaiseGuard(1f, ref spot);
                JugStrike(had, 1f, ref spot);
                ResetGuard(ref spot);
                Jes(zHad.GetInt(RarityMods4.Strikes.FrenzyKey, 0) == 2,
                    "a blow the shield holds neither adds nor resets: "
                    + zHad.GetInt(RarityMods4.Strikes.FrenzyKey, 0), ref bad);
                p.AddStamina(p.GetMaxStamina());
                // A guard raised for only 0.05 must turn the strike into a parry. The check
                // expects ParryCount to rise by one and FrenzyKey to drop to 0.
                var par0 = Combat.ParryCount;
                RaiseGuard(0.05f, ref spot);
                JugStrike(had, 1f, ref spot);
                ResetGuard(ref spot);
                Jes(Combat.ParryCount == par0 + 1 && zHad.GetInt(RarityMods4.Strikes.FrenzyKey, 0) == 0,
                    "a parried blow resets it: parries +" + (Combat.ParryCount - par0)
                    + ", frenzy " + zHad.GetInt(RarityMods4.Strikes.FrenzyKey, 0), ref bad);
                yield return W(0.4f);

                // After the wait, the rate multiplier must be back to 1 and the heat look must be
                // gone.
                Jes(RarityMods4.Strikes.FrenzyRate(had) == 1f && bear != null && !bear.HasHeat,
                    "the speed and the red are gone: x"
                    + Val(RarityMods4.Strikes.FrenzyRate(had)), ref bad);
            }
            p.UnequipAllItems();

            // With frenzy.lasts set to 1 s, a single stack must expire within the 1.7 s wait and
            // no further strikes.
            Tunables.TestSet("frenzy.lasts", 1f);
            JugStrike(had, 1f, ref spot);
            Jes(zHad.GetInt(RarityMods4.Strikes.FrenzyKey, 0) == 1, "one blow", ref bad);
            yield return W(1.7f);
            Jes(zHad.GetInt(RarityMods4.Strikes.FrenzyKey, 0) == 0 && RarityMods4.Strikes.FrenzyRate(had) == 1f,
                "it cools without landed blows: " + zHad.GetInt(RarityMods4.Strikes.FrenzyKey, 0), ref bad);
        }
        Tunables.TestSet("frenzy.lasts", null);
        JugQuit(lur, ref spot); JugQuit(had, ref spot); lur = null; had = null;

        Line("  -- Executioner");
        var exec = JugSpawn(RarityFusion.Fuse.Executioner, RarityMods.Mod.None, 5f, false,
            ref spot);
        if (exec == null) { Jes(false, "no creature", ref bad); }
        else
        {
            // Points the creature's MonsterAI at the player, so its marking follows the player's
            // health.
            if (exec.GetBaseAI() is MonsterAI monsterAi) monsterAi.m_targetCreature = p;
            var belowNow = Tunables.Of("executioner.below");
            p.SetHealth(p.GetMaxHealth());
            yield return W(0.8f);
            var zExec = exec.m_nview.GetZDO();
            var bear = RarityMods4.Strikes.Bearer.Of(exec);
            Jes(bear != null && !zExec.GetBool(RarityMods4.Strikes.ExecKey, false) && !bear.HasBrand,
                "its foe is whole: no mark", ref bad);
            var cx0 = RarityMods4.Strikes.Executions;
            // While the player is at full health, a strike must not count as an execution.
            // ExecutionChance must also return the base chance it is given, here 0.25, unchanged.
            JugStrike(exec, 1f, ref spot);
            Jes(RarityMods4.Strikes.Executions == cx0
                && RarityMods4.Strikes.ExecutionChance(p, 0.25f) == 0.25f,
                "and its critical blows come by Critical's own chance", ref bad);
            // Sets the player to 5% of maximum health below the executioner.below threshold. For
            // example, a threshold of 0.3 gives 25% of maximum health. The mark must then appear
            // in the ZDO and on the Bearer.
            p.SetHealth(p.GetMaxHealth() * (belowNow - 0.05f));
            yield return W(0.6f);
            Jes(zExec.GetBool(RarityMods4.Strikes.ExecKey, false) && bear != null && bear.HasBrand,
                "its foe below " + Val(belowNow * 100f) + "%: the mark is in the ZDO and burns over it", ref bad);
            cx0 = RarityMods4.Strikes.Executions;
            // With the mark on, all five strikes must count as executions.
            for (var pu = 0; pu < 5; pu++) JugStrike(exec, 1f, ref spot);
            Jes(RarityMods4.Strikes.Executions == cx0 + 5,
                "five blows, five critical: " + (RarityMods4.Strikes.Executions - cx0), ref bad);
            // Healing the player to full must clear the mark, and the strikes must stop counting
            // as executions.
            p.SetHealth(p.GetMaxHealth());
            yield return W(0.6f);
            Jes(!zExec.GetBool(RarityMods4.Strikes.ExecKey, false) && bear != null && !bear.HasBrand,
                "healed: the mark goes out", ref bad);
            cx0 = RarityMods4.Strikes.Executions;
            JugStrike(exec, 1f, ref spot);
            Jes(RarityMods4.Strikes.Executions == cx0,
                "and the blows are ordinary again", ref bad);
        }
        JugQuit(exec, ref spot); exec = null;

        Line("  -- Breaker");
        var raw = JugSpawn(RarityFusion.Fuse.None,
            RarityMods.Mod.Piercing | RarityMods.Mod.Sunderer, 5f, false, ref spot);
        var br = JugSpawn(RarityFusion.Fuse.Breaker, RarityMods.Mod.None, 5f, false, ref spot);
        if (raw == null || br == null) { Jes(false, "no creatures", ref bad); }
        else
        {
            yield return W(0.5f);
            ResetGuard(ref spot);
            // Without the fusion, a strike must leave Sunder.Crush above zero while IsBroken stays
            // false. Broken must also pass 0.5 through unchanged.
            JugStrike(raw, 1f, ref spot);
            Jes(RarityMods3.Sunder.Crush > 0f && !RarityMods4.Strikes.IsBroken
                && RarityMods4.Strikes.Broken(0.5f) == 0.5f,
                "Sunderer + Piercing without the fusion crush the armour only: left "
                + Val(RarityMods3.Sunder.Left), ref bad);
            var breaks0 = RarityMods4.Strikes.Breaks;
            JugStrike(br, 1f, ref spot);
            var left = RarityMods3.Sunder.Left;
            // A Breaker strike must add one break and leave less than full armour.
            Jes(RarityMods4.Strikes.IsBroken && RarityMods4.Strikes.Breaks == breaks0 + 1 && left < 1f,
                "a Breaker's blow: the dent is in the resistances too, armour left " + Val(left), ref bad);
            // Broken scales a positive value by the armour left. For example, with left at 0.6,
            // Broken(0.5) must be 0.3. A negative value, here -0.2, must come back unchanged.
            Jes(Mathf.Approximately(RarityMods4.Strikes.Broken(0.5f), 0.5f * left)
                && RarityMods4.Strikes.Broken(-0.2f) == -0.2f,
                "by the same measure: 50% -> " + Val(RarityMods4.Strikes.Broken(0.5f) * 100f)
                + "%, what is below zero stays", ref bad);
            yield return W(ArenaFlat);
            // Looks up the status effect on the player by the stable hash of its name. Its tooltip
            // must mention resistances.
            var status = p.GetSEMan().GetStatusEffect("PassiveTree_EnemySunder".GetStableHashCode());
            Jes(status != null && status.m_tooltip != null
                && status.m_tooltip.ToLowerInvariant().Contains("resistances"),
                "the Sundered Armour status says both: " + (status != null ? status.m_tooltip : "no status"), ref bad);
            // A pause of 0 and a fade of 5 make the crush recover quickly enough for the 1.5 s
            // wait. The overrides are cleared inside the block, and again after it so they are
            // also reset when spawning fails.
            ModifierTuning.SunderPause.TestValue = 0f;
            ModifierTuning.SunderFade.TestValue = 5f;
            yield return W(1.5f);
            Jes(RarityMods3.Sunder.Crush <= 0f && !RarityMods4.Strikes.IsBroken
                && RarityMods4.Strikes.Broken(0.5f) == 0.5f,
                "out of its reach both recover: crush " + Val(RarityMods3.Sunder.Crush), ref bad);
            ModifierTuning.SunderPause.TestValue = null;
            ModifierTuning.SunderFade.TestValue = null;
        }
        ModifierTuning.SunderPause.TestValue = null;
        ModifierTuning.SunderFade.TestValue = null;
        JugQuit(raw, ref spot); JugQuit(br, ref spot); raw = null; br = null;

        Line("  -- Devourer");
        var gre = JugSpawn(RarityFusion.Fuse.None,
            RarityMods.Mod.Greedy | RarityMods.Mod.Glutton, 5f, false, ref spot);
        var dev = JugSpawn(RarityFusion.Fuse.Devourer, RarityMods.Mod.None, 5f, false,
            ref spot);
        if (gre == null || dev == null) { Jes(false, "no creatures", ref bad); }
        else
        {
            yield return W(0.8f);
            var cap = dev.GetMaxHealth();
            var share = Tunables.Of("devourer.share");
            // Gives the player exactly one CookedMeat meal before the strike without the fusion.
            p.ClearFood();
            Feed("CookedMeat", ref spot);
            Clear(p);
            // Sets the creature's health scaled by ArenaBumpsMax before the strike and measures
            // the gain against a tolerance of max health × LumClipMax + 2.
            gre.SetHealth(gre.GetMaxHealth() * ArenaBumpsMax);
            var hp0 = gre.GetHealth();
            ResetGuard(ref spot);
            // Without the fusion, the meal must be taken but must not heal the creature beyond
            // that tolerance.
            JugStrike(gre, 1f, ref spot);
            Jes(p.GetFoods().Count == 0 && gre.GetHealth() - hp0 < gre.GetMaxHealth() * LumClipMax + 2f,
                "Vampire + Glutton without the fusion take the meal and are not healed by it: +"
                + Val(gre.GetHealth() - hp0), ref bad);
            p.ClearFood();
            Feed("CookedMeat", ref spot);
            Clear(p);
            var meal = p.GetFoods().FirstOrDefault();
            if (meal == null) { Jes(false, "the player has no meal", ref bad); }
            else
            {
                // The expected heal is the meal's share of the player's maximum health, times the
                // creature's maximum health, times devourer.share. For example, a meal worth 30
                // health against a player maximum of 100 gives a part of 0.3. With a creature cap
                // of 500 and a share of 0.5, the expected heal is 75.
                var part = meal.m_health / p.GetMaxHealth();
                var expect = cap * part * share;
                dev.SetHealth(cap * ArenaBumpsMax);
                hp0 = dev.GetHealth();
                var gulps0 = RarityMods4.Strikes.Gulps;
                var streams0 = RarityMods4.Strikes.Streams;
                JugStrike(dev, 1f, ref spot);
                var healed = dev.GetHealth() - hp0;
                Jes(p.GetFoods().Count == 0, "the meal is taken", ref bad);
                Jes(Mathf.Abs(healed - expect) < cap * LumClipMax + 2f,
                    "and heals it by the meal's share of the player's health x " + Val(share)
                    + ": +" + Val(healed) + " (meal " + Val(part * 100f) + "% of the player, expected +"
                    + Val(expect) + " of " + Val(cap) + ")", ref bad);
                // The fused strike must add one gulp and one stream, and a GameObject named
                // PT_StrikesDevour must exist.
                Jes(RarityMods4.Strikes.Gulps == gulps0 + 1 && RarityMods4.Strikes.Streams == streams0 + 1
                    && GameObject.Find("PT_StrikesDevour") != null,
                    "a stream runs from the player to it", ref bad);
                var buckler = Give(p, "ShieldBronzeBuckler") ?? Give(p, "ShieldWood");
                if (buckler != null) p.EquipItem(buckler);
                // Sets GluttonEvery to 0.1 for the block check, after equipping a shield and
                // giving the player a fresh meal.
                ModifierTuning.GluttonEvery.TestValue = 0.1f;
                p.ClearFood();
                Feed("CookedMeat", ref spot);
                yield return W(0.4f);
                p.AddStamina(p.GetMaxStamina());
                if (p.GetCurrentBlocker() == null)
                { Jes(false, "no shield in hand for the block", ref bad); }
                else
                {
                    dev.SetHealth(cap * ArenaBumpsMax);
                    hp0 = dev.GetHealth();
                    gulps0 = RarityMods4.Strikes.Gulps;
                    // A held guard must block the strike. The meal must stay, no gulp may be
                    // counted, and the creature may gain less than 0.5 health.
                    RaiseGuard(1f, ref spot);
                    JugStrike(dev, 1f, ref spot);
                    ResetGuard(ref spot);
                    Jes(p.GetFoods().Count == 1 && RarityMods4.Strikes.Gulps == gulps0
                        && dev.GetHealth() - hp0 < 0.5f,
                        "a block keeps the meal and it is not healed: meals " + p.GetFoods().Count
                        + ", +" + Val(dev.GetHealth() - hp0), ref bad);
                }
                ModifierTuning.GluttonEvery.TestValue = null;
                p.UnequipAllItems();
            }
        }
        // Clears the GluttonEvery override again outside the branches, so it is reset whichever
        // path ran. The player's food is then emptied and recomputed.
        ModifierTuning.GluttonEvery.TestValue = null;
        p.ClearFood();
        Effects.RecomputeFood(p);
        Clear(p);
        JugQuit(gre, ref spot); JugQuit(dev, ref spot);
        gre = null; dev = null;

        Line("  -- Wardknit");
        var shield = JugSpawn(RarityFusion.Fuse.None, RarityMods.Mod.Warded | RarityMods.Mod.Hardy, 5f, false,
            ref spot);
        var wardknit = JugSpawn(RarityFusion.Fuse.Wardknit, RarityMods.Mod.None, 5f, false,
            ref spot);
        if (shield == null || wardknit == null) { Jes(false, "no creatures", ref bad); }
        else
        {
            yield return W(0.8f);
            var ward = RuneWard.Of(wardknit);
            var wood = RuneWard.Of(shield);
            Jes(ward != null && ward.Max > 0f && wood != null,
                "both carry a rune ward: " + (ward != null ? Val(ward.Max) : AgNone), ref bad);
            if (ward != null && wood != null)
            {
                // Reads the rune shield delay from the plugin config, or uses 5 s when the config
                // entry is null.
                var delay = (Plugin.ShieldDelay != null ? Plugin.ShieldDelay.Value : 5f);
                var zb = wardknit.m_nview.GetZDO();
                var bear = RarityMods4.Strikes.Bearer.Of(wardknit);
                // Each creature is hit for its ward's maximum plus half its health, so the ward
                // breaks and the flesh is wounded on both.
                JugHitDmg(wardknit, fwd, ward.Max + wardknit.GetMaxHealth() * 0.5f, false, ref spot);
                JugHitDmg(shield, fwd, wood.Max + shield.GetMaxHealth() * 0.5f, false, ref spot);
                var knitHp = wardknit.GetHealth();
                var partsHp = shield.GetHealth();
                Jes(ward.Current <= 0.01f && knitHp < wardknit.GetMaxHealth() && wood.Current <= 0.01f,
                    "the ward is broken and the flesh is wounded: ward " + Val(ward.Current)
                    + ", health " + Val(knitHp) + " of " + Val(wardknit.GetMaxHealth()), ref bad);
                // Two seconds after the blow, the ward must still be empty and KnitKey must be
                // unset.
                yield return W(2f);
                Jes(ward.Current <= 0.01f && !zb.GetBool(RarityMods4.Strikes.KnitKey, false),
                    "right after the blow nothing mends", ref bad);
                // The second wait is delay - 2.3 s, kept between 2.2 and 2.7 s, so the check falls
                // 4.2 to 4.7 s after the blow. With the default delay of 5, it waits 2.7 s and
                // checks at 4.7 s, before the parts' own ward would regrow.
                yield return W(Mathf.Min(2.7f, Mathf.Max(2.2f, delay - 2.3f)));
                Jes(ward.Current > 0f && Mathf.Abs(wardknit.GetHealth() - knitHp) < 0.5f,
                    "with nobody striking, Hardy's mending goes into the ward first: ward "
                    + Val(ward.Current) + ", health still " + Val(wardknit.GetHealth()), ref bad);
                // The comparison with the unfused creature is made only when the delay is at least
                // 4.9 s. With a shorter delay, its own ward could regrow inside the window, so
                // only a note is printed.
                if (delay >= 4.9f)
                    Jes(wood.Current <= 0.01f && shield.GetHealth() > partsHp,
                        "Warded + Hardy without the fusion mend the flesh, the ward waits its own time: ward "
                        + Val(wood.Current) + ", health +" + Val(shield.GetHealth() - partsHp), ref bad);
                else
                    Line("    (the world's rune shield delay is " + Val(delay)
                        + " s: the parts' own ward regrowth is not told apart here)");
                Jes(zb.GetBool(RarityMods4.Strikes.KnitKey, false) && bear != null && bear.HasWeave,
                    "the knitting is in the ZDO and the threads wind around it", ref bad);
                // A 1-damage hit must stop the knitting. Over the LumShare wait, the ward may not
                // grow more than 0.01 past its value before the wait.
                JugHitDmg(wardknit, fwd, 1f, false, ref spot);
                var before = ward.Current;
                yield return W(LumShare);
                Jes(!zb.GetBool(RarityMods4.Strikes.KnitKey, false) && bear != null && !bear.HasWeave
                    && ward.Current <= before + 0.01f,
                    "a blow stops the mending: ward " + Val(before) + " -> " + Val(ward.Current),
                    ref bad);
                // After the ward is mended to full, the flesh must heal within 4.6 s and KnitKey
                // must stay unset.
                ward.Mend(ward.Max);
                knitHp = wardknit.GetHealth();
                yield return W(4.6f);
                Jes(wardknit.GetHealth() > knitHp && !zb.GetBool(RarityMods4.Strikes.KnitKey, false),
                    "with the ward whole the flesh mends: +" + Val(wardknit.GetHealth() - knitHp), ref bad);
            }
        }
        JugQuit(shield, ref spot); JugQuit(wardknit, ref spot);
        shield = null; wardknit = null;

        Line("  -- Prism");
        // MirrorHolds is set to 0 for the whole section, so reflection is tested without the
        // barrier it controls. It is cleared after the section.
        ModifierTuning.MirrorHolds.TestValue = 0f;
        var mirror = JugSpawn(RarityFusion.Fuse.None, RarityMods.Mod.Warded | RarityMods.Mod.Mirror, 5f, false,
            ref spot);
        var prism = JugSpawn(RarityFusion.Fuse.Prism, RarityMods.Mod.None, 5f, false, ref spot);
        if (mirror == null || prism == null) { Jes(false, "no creatures", ref bad); }
        else
        {
            yield return W(0.8f);
            var ward = RuneWard.Of(prism);
            var bear = RarityMods4.Strikes.Bearer.Of(prism);
            Jes(ward != null && ward.Current > 0f && bear != null && bear.HasShell,
                "the ward holds and shimmers", ref bad);
            // LastMirror is cleared before each hit, so a non-null value afterwards means that hit
            // was reflected. The true flag marks a shot and false marks a melee blow.
            RarityMods2.LastMirror = null;
            JugHitDmg(mirror, fwd, 3f, true, ref spot);
            Jes(RarityMods2.LastMirror == null,
                "Mirror + Warded without the fusion: no barrier, no reflection", ref bad);
            JugHitDmg(prism, fwd, 3f, true, ref spot);
            Jes(RarityMods2.LastMirror != null,
                "Prism reflects a shot while the ward holds, barrier or not", ref bad);
            RarityMods2.LastMirror = null;
            JugHitDmg(prism, fwd, 3f, false, ref spot);
            Jes(RarityMods2.LastMirror == null, "a blow in melee is not reflected, as with Mirror", ref bad);
            if (ward != null)
            {
                // A hit of the ward's current value plus 1 breaks the ward. The creature is then
                // healed, and a shot must no longer be reflected.
                JugHitDmg(prism, fwd, ward.Current + 1f, false, ref spot);
                prism.SetHealth(prism.GetMaxHealth());
                RarityMods2.LastMirror = null;
                JugHitDmg(prism, fwd, 3f, true, ref spot);
                Jes(ward.Current <= 0.01f && RarityMods2.LastMirror == null,
                    "the ward broken: the reflection goes out", ref bad);
                // The shell look is checked only after a 0.5 s wait, both when it should go out
                // and when it should come back.
                yield return W(0.5f);
                Jes(bear != null && !bear.HasShell, "and the shimmer with it", ref bad);
                // Mending the ward to full must bring back both the reflection and, after the
                // wait, the shell look.
                ward.Mend(ward.Max);
                RarityMods2.LastMirror = null;
                JugHitDmg(prism, fwd, 3f, true, ref spot);
                Jes(RarityMods2.LastMirror != null, "a new ward reflects again", ref bad);
                yield return W(0.5f);
                Jes(bear != null && bear.HasShell, "and shimmers again", ref bad);
            }
        }
        ModifierTuning.MirrorHolds.TestValue = null;
        RarityMods2.LastMirror = null;
        JugQuit(mirror, ref spot); JugQuit(prism, ref spot);
        mirror = null; prism = null;

        yield return W(ArenaBumpsMax);
        // Iterates over a copy of made. Objects already destroyed are skipped. Networked objects
        // have ownership claimed before ZNetScene destroys them, and the rest go through
        // Object.Destroy.
        foreach (var o in made.ToArray())
        {
            if (o == null) continue;
            var nview = o.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid())
            {
                nview.ClaimOwnership();
                ZNetScene.instance.Destroy(o);
            }
            else
            {
                Object.Destroy(o);
            }
        }
        // Lowers the guard, puts the player back at the start, restores full health and clears the
        // player before the summary line and the error report.
        ResetGuard(ref spot);
        RcPut(p, start);
        p.SetHealth(p.GetMaxHealth());
        Clear(p);
        Line($"  modmergea: {(bad == 0 ? "OK" : bad + " problem(s)")}");
        Line("  errors: " + ErrStop());
    }
}
