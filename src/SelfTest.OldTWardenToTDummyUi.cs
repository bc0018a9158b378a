using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree;
using PassiveTree.Gear;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>The monument's siege and the altar's boss: the guards a stone raises are
        /// measured against the ground under them, the dome must go when the siege is dropped,
        /// and each boss summoned at the altar must take its dome with it when it falls.</summary>
        private static IEnumerator TWarden(Player p)
        {
            Clear(p);
            Rows();
            p.SetGodMode(true);
            yield return ToArena(p);
            int standBefore = RunicDome.Standing();
            Line($"  domes standing before: {standBefore}");
            // The attacker-less guard in MineRock.RPC_Hit: how many unguarded reads of an absent
            // attacker were replaced.
            ECheck(AttackerlessHits.Swapped == 2,
                $"MineRock.RPC_Hit reads an absent attacker as none: {AttackerlessHits.Swapped} " +
                "unguarded reads replaced (expected 2)");
            // Probed against the game's prefabs.
            int small = 0;
            foreach (string n in new[] { "MineRock_Stone", "MineRock_Copper" })
            {
                var prefab = ZNetScene.instance.GetPrefab(n);
                if (prefab != null && prefab.GetComponent<MineRock>() != null)
                    small++;
            }
            // At least one small-rock prefab must exist, otherwise the attacker-less blow has
            // nothing to hit.
            ECheck(small > 0, $"small rocks (MineRock) among the planted: {small}");
            var planted = new List<GameObject>();
            try
            {
                // ---------- 11 ---------- the raising side: guard rings, standing on the ground.
                if (!MonolithGuards.On)
                    Line("  a) SKIP guards are off in this config");
                else
                {
                    var here = p.transform.position + Fw(p) * 14f;
                    planted.AddRange(Plant(here, 11f));
                    Line($"  a) planted {planted.Count} trees and rocks around the stone");
                    yield return W(1.5f);
                    // A small rock among them, for an attacker-less blow.
                    var small0 = planted.Select(g => g == null ? null : g.GetComponent<MineRock>())
                        .FirstOrDefault(r => r != null && r.m_nview != null && r.m_nview.IsValid());
                    // The attacker-less blow, once without the fix and once with it.
                    if (small0 != null)
                    {
                        // A fresh HitData for each blow, with a point and pickaxe damage but no
                        // attacker, so the attacker-less path is what gets exercised.
                        HitData Blow()
                        {
                            var h = new HitData();
                            h.m_damage.m_pickaxe = 10f;
                            h.m_point = small0.transform.position;
                            return h;
                        }
                        // Both results start at the no-exception marker, so a blow that does not
                        // throw leaves its result equal to AgNone.
                        string raw = AgNone;
                        string gotR = AgNone;
                        // Both blows go to the same rock so the two outcomes differ only by the
                        // guard; the first records what the unguarded game method throws.
                        AttackerlessHits.WithoutFix(() =>
                        {
                            try { small0.Damage(Blow()); }
                            catch (Exception e) { raw = (e.InnerException ?? e).GetType().Name; }
                        });
                        try { small0.Damage(Blow()); }
                        catch (Exception e) { gotR = (e.InnerException ?? e).GetType().Name; }
                        Line($"  a) attacker-less blow on {small0.name}: game's own RPC_Hit threw {raw}, with the fix " + gotR);
                        ECheck(gotR == AgNone, "a) with the fix an attacker-less blow on a small rock does not throw");
                    }
                    // Placed from the asset's own prefab, on the ground under it.
                    {
                        var prefab = ZNetScene.instance.GetPrefab("PT_RuneMonolith");
                        // The stone is set on the terrain under the chosen point, so the guards'
                        // heights are measured against the ground it stands on.
                        here.y = GroundUnder(here);
                        var stone = UnityEngine.Object.Instantiate(prefab, here, Quaternion.identity);
                        yield return W(1.5f);
                        // The component is looked up on the instance first and then by position,
                        // in case it is not on the spawned object's children.
                        RuneMonolith mon = stone.GetComponentInChildren<RuneMonolith>() ?? RuneMonolith.At(here);
                        ECheck(mon != null && mon.View != null && mon.View.IsValid(), "a) monolith placed");
                        if (mon != null)
                        {
                            // Later guard lookups use the monolith's actual position rather than
                            // the requested spot.
                            here = mon.transform.position;
                            // Start the siege through the mod's own renew.
                            bool renewed = Monoliths.Renew(p, here, false);
                            ECheck(renewed && MonolithGuards.Live,
                                $"a) the siege starts (renewed {renewed}, live {MonolithGuards.Live})");
                            List<Character> guards = new List<Character>();
                            // Guards are polled for up to 40 × 0.5 s = 20 s, stopping early once
                            // any guard appears or the siege ends.
                            for (int i = 0; i < 40 && guards.Count == 0 && MonolithGuards.Live; i++)
                            {
                                yield return W(0.5f);
                                guards = GuardsAt(here);
                            }
                            // A further wait, then a fresh read, so guards that rise after the
                            // first one are counted too.
                            yield return W(1f);
                            guards = GuardsAt(here);
                            ECheck(guards.Count > 0, $"a) guards rose: {guards.Count}");
                            // Measured above the terrain under each one's own foot, so a guard
                            // that sank or floats fails the check.
                            float above = guards.Count > 0
                                ? guards.Max(c => c.transform.position.y - GroundUnder(c.transform.position))
                                : 0f;
                            ECheck(above < 3f, $"a) guards stand on the ground inside the dome " +
                                $"(highest {above:0.0} m above the terrain)");
                            // Domes are counted relative to those already standing before the
                            // test, so leftovers from an earlier run do not fail the check.
                            ECheck(RunicDome.Standing() - standBefore == 1,
                                $"a) one dome during the siege: {RunicDome.Standing() - standBefore}");
                            MonolithGuards.Drop();
                            // Up to 16 × 0.5 s = 8 s is allowed for the dome to come down after
                            // the siege is dropped.
                            for (int i = 0; i < 16 && RunicDome.Standing() > standBefore; i++)
                                yield return W(0.5f);
                            ECheck(RunicDome.Standing() == standBefore,
                                $"a) the dome goes with the siege: {RunicDome.Standing() - standBefore} left");
                            foreach (var c in GuardsAt(here))
                                if (c != null && c.m_nview != null && c.m_nview.IsValid())
                                {
                                    // Each guard and the monolith are claimed before they are
                                    // destroyed, so the destroy goes through on this client as
                                    // owner.
                                    c.m_nview.ClaimOwnership();
                                    ZNetScene.instance.Destroy(c.gameObject);
                                }
                            if (mon.View != null && mon.View.IsValid())
                            {
                                mon.View.ClaimOwnership();
                                ZNetScene.instance.Destroy(mon.gameObject);
                            }
                        }
                    }
                    Sweep(planted);
                    planted.Clear();
                    yield return W(1f);
                }
                // ---------- 12 ---------- the boss path the altar uses.
                var altar = p.transform.position + Fw(p) * 16f;
                altar.y = GroundUnder(altar);
                planted.AddRange(Plant(altar, 14f));
                Line($"  b) planted {planted.Count} trees and rocks around the altar");
                yield return W(1.5f);
                // The boss path runs three times, so a dome or boss left over from one trial shows
                // up in the next trial's counts.
                for (int trial = 0; trial <= 2; trial++)
                {
                    Character boss = null;
                    {
                        var at = altar + Fw(p) * 6f;
                        boss = MonolithBoss.Summon(MonolithBoss.Rungard, at, Quaternion.LookRotation(-Fw(p)), altar);
                        ECheck(boss != null, $"b{trial}) boss summoned");
                        if (boss == null) break;
                        // The wait ends as soon as a new dome appears, or after 6 s.
                        for (int i = 0; i < 12 && RunicDome.Standing() == standBefore; i++)
                            yield return W(0.5f);
                        yield return W(1.5f);
                        float above = boss.transform.position.y
                            - GroundUnder(boss.transform.position);
                        ECheck(above < 3f, $"b{trial}) boss stands on the ground ({above:0.0} m above the terrain)");
                        ECheck(RunicDome.Standing() - standBefore == 1,
                            $"b{trial}) one dome while the boss lives: {RunicDome.Standing() - standBefore}");
                        // Kill the boss outright and wait for it and its dome to go.
                        boss.m_nview.ClaimOwnership();
                        boss.SetHealth(0f);
                        // The dome count and the boss's death are awaited together, for at most 16
                        // × 0.5 s = 8 s. Unity's overloaded null check treats a destroyed boss as
                        // null, so a boss that is already removed also ends the wait.
                        for (int i = 0; i < 16 && (RunicDome.Standing() > standBefore || (boss != null && !boss.IsDead())); i++)
                            yield return W(0.5f);
                    }
                    // A null boss counts as fallen, because once its object is destroyed the
                    // reference compares equal to null.
                    ECheck(boss == null || boss.IsDead(), $"b{trial}) the boss fell");
                    ECheck(RunicDome.Standing() == standBefore,
                        $"b{trial}) the dome goes with the boss: {RunicDome.Standing() - standBefore} left");
                    yield return W(2f);
                    if (boss != null && boss.m_nview != null && boss.m_nview.IsValid())
                    { boss.m_nview.ClaimOwnership(); ZNetScene.instance.Destroy(boss.gameObject); }
                    yield return W(1f);
                    boss = null;
                }
            }
            finally
            {
                Sweep(planted);
                MonolithGuards.Drop();
            }
        }
        /// <summary>Training dummy and hit plate, and the eitr hud over the food block.
        /// 1417: the dummy's readout in its ZDO. 1421: the hit plate is hidden while the tree is
        /// open (a screenshot). 1422: a placed training dummy survives a player's blow and goes on
        /// the removal hit. 1389: the food block at full and at low eitr (a screenshot).
        /// 1424: the lantern node.</summary>
        private static IEnumerator TDummyUi(Player p)
        {
            ErrStart();
            int bad = 0;
            // Must records each failure both as an error check and in a local count, which the
            // summary line reports.
            void Must(bool ok, string what)
            {
                ECheck(ok, what);
                if (!ok) bad++;
            }
            IEnumerator LanternRow(string label, float expect)
            {
                Rows(expect > 0f ? new[] { new Mod(Stat.TorchLightPct, expect, false) } : new Mod[0]);
                yield return W(0.5f);
                float got = LanternBonus(p);
                // The bonus is compared within 0.01, so 0.5 means +50% light.
                Must(Mathf.Abs(got - expect) < 0.01f,
                    $"t1424 lantern node, {label}: {got:0.##} (expected {expect:0.##})");
            }
            // The hand starts empty.
            Clear(p);
            Rows();
            yield return W(0.3f);

            Line("  " + Dummy.Spawn("Draugr"));
            yield return W(1f);
            Dummy found = null;
            foreach (var c in Character.GetAllCharacters())
                if (Dummy.Is(c) && Vector3.Distance(c.transform.position, p.transform.position) < 8f)
                    found = c.GetComponent<Dummy>();
            if (found == null) Line("  t1417: SKIP, no dummy");
            else
            {
                var d = found;
                var c = d.C;
                for (int hit = 0; hit < 3; hit++)
                {
                    var h = new HitData();
                    h.m_damage.m_slash = SweepRadius;
                    h.SetAttacker(p);
                    h.m_point = c.GetCenterPoint();
                    h.m_dir = p.transform.forward;
                    c.Damage(h);
                    yield return W(0.4f);
                }
                yield return W(0.4f);
                var dps = c.m_nview.GetZDO();
                var last = dps.GetFloat("pt_dummy_last", 0f);
                var sum5 = dps.GetFloat("pt_dummy_dps", 0f);
                // The ZDO values are what a client reads, so the stored 5 s figure must match the
                // owner's own Dps5 to within 0.1.
                Must(last > 0f && sum5 > 0f && Mathf.Abs(sum5 - d.Dps5()) < 0.1f,
                    $"t1417 dummy readout in its ZDO (what a client reads): last hit {last:0.#}, " +
                    $"over 5 s {sum5:0.#}/s, owner's own {d.Dps5():0.#}/s (expected > 0, equal)");

                // 1421: the plate before the tree opens, while it is open, and after it closes.
                bool plainCover = Dummy.Covered();
                TreeWindow.Ensure();
                TreeWindow.Instance.Open();
                // Realtime waits are used here because opening the tree window may pause or slow
                // game time.
                yield return new WaitForSecondsRealtime(1.5f);
                bool treeCover = Dummy.Covered();
                yield return Shot("dummy-under-tree", 0.3f);
                TreeWindow.Instance.Close();
                yield return new WaitForSecondsRealtime(0.5f);
                bool after = Dummy.Covered();
                // The expected sequence is shown, hidden, shown. Covered() reports hidden, so the
                // message prints its negation.
                Must(!plainCover && treeCover && !after,
                    $"t1421 plate hidden while the tree is open: before {!plainCover}, " +
                    $"tree open {!treeCover}, after {!after} (shown, hidden, shown)");
                Dummy.Clear();
                yield return W(0.3f);
            }

            // 1422: a placed training dummy keeps standing under a player's blow and is taken away
            // by the hammer's removal hit.
            var prefab1422 = ZNetScene.instance.GetPrefab("piece_TrainingDummy");
            if (prefab1422 == null) Line("  t1422: SKIP, no piece_TrainingDummy in this game");
            else
            {
                var d1422 = UnityEngine.Object.Instantiate(prefab1422, p.transform.position + p.transform.forward * 3f,
                    Quaternion.identity);
                yield return W(0.5f);
                var d = d1422.GetComponentInChildren<Character>();
                if (d == null) Line("  t1422: SKIP, the dummy is not a creature");
                else
                {
                    // A player's blow far above any health must leave the dummy standing.
                    var blow = new HitData();                // a player's own hit: kept standing, as vanilla
                    blow.m_damage.m_blunt = 100000f;
                    blow.SetAttacker(p);
                    blow.m_point = d.GetCenterPoint();
                    d.Damage(blow);
                    yield return W(0.5f);
                    bool kept = d != null && !d.IsDead();
                    // HitData(1e10f) stands for the hammer's removal hit, which must take the
                    // dummy away.
                    d.Damage(new HitData(1e10f));            // the hammer's removal: the hit it sends
                    yield return W(1.5f);
                    // A destroyed dummy compares equal to null, and that counts as gone.
                    bool gone = d == null || d.IsDead();
                    Must(kept && gone,
                        $"t1422 training dummy: a player's 100000 blow kept it {kept}, the hammer's removal hit took it away {gone} (expected both)");
                    if (d != null) ZNetScene.instance.Destroy(d.gameObject);
                }
            }

            // 1389 + the food block: one eaten food and one potion, with the player's eitr at the bar's
            // top and at 15%: the block's left edge is measured both times and must not move.
            var hud = Hud.instance;
            Give(p, "CookedLoxMeat");
            var mage = Give(p, "MushroomMagecap");
            if (mage != null) p.EatFood(mage);
            yield return W(1.5f);
            // The check is skipped when the magecap gave no real eitr pool or the bar is missing,
            // because the layout cannot be measured then.
            if (p.GetMaxEitr() <= 1f || hud == null || !hud.m_eitrBarRoot)
                Line("  t1389: SKIP, no eitr bar (max eitr " + p.GetMaxEitr() + ")");
            else
            {
                // The pool is filled to its top, and the cells are marked dirty so the measured
                // rect reflects this state.
                p.AddEitr(9999f);
                HudCells.Dirty();
                yield return W(1.5f);
                var wide = HudCells.ScreenRect;
                // Using 85% of the current eitr leaves 15%. For example, with 60 eitr, 51 is used
                // and 9 remains.
                p.UseEitr(p.GetEitr() * 0.85f);
                yield return W(1.5f);
                var partial = HudCells.ScreenRect;
                yield return Shot("hud-low-eitr", 0.2f);
                // The block's left edge may drift by less than 2 px between the two states, and it
                // must lie in the left 40% of the screen.
                Must(wide.width > 0 && Mathf.Abs(partial.xMin - wide.xMin) < 2f
                    && partial.xMin < Screen.width * 0.4f,
                    $"t1389 food/potion block at full eitr x={wide.xMin:0}, " +
                    $"at 15% eitr x={partial.xMin:0} (screen {Screen.width}; expected the same, in the left part)");
            }
            Clear(p);
            yield return W(0.3f);

            // 1424: with a lantern in hand, its node is read off, turned on (+50% light) and off again.
            var lan = Give(p, "Lantern");
            if (lan == null) Line("  t1424: SKIP, no Lantern");
            else
            {
                // The lantern is held for up to 4 s before its bonus is read.
                yield return Wield(p, lan, 4f);
                yield return LanternRow("no node", 0f);
                yield return LanternRow("+50% light", 0.5f);
                yield return LanternRow("node off again", 0f);
            }
            Clear(p);
            Rows();

            Line($"  dummyui: {(bad == 0 ? "OK" : bad + " problem(s)")}");
            Line($"  errors: {ErrStop()}");
        }
    }
}
