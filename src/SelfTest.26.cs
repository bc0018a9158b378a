/*
 * Runs in the live game as coroutines that set stat rows, spawn or kill targets, apply hits and
 * ailments, and pass each boolean outcome with a readable detail string to Ex or Ac. ExLive runs
 * nine execute cases into shared result arrays and reports them together afterwards. ExIce and
 * ExFreeze each spawn a Greydwarf dummy with large health and cleared damage modifiers, so ailment
 * effects show plainly, and destroy it at the end. WaitReady reports only through the shared
 * targetReady and targetWhy fields, which a caller reads after yielding it. FirstKill1208Step
 * checks the first-kill tables, gives gifts directly, tests pickup ownership, kills a real
 * Eikthyr, and measures drop rates with LootDrops.Simulating on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Gems;
using PassiveTree.Loot;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        static IEnumerator ExLive(Player p)
        {
            // These rows stay set through all nine cases, up to the bare Rows() call after the
            // last one, so every case runs with the same stats.
            Rows(new[] { ExRow(), new Mod(Stat.CritNoBonus, 1f, false) });
            yield return W(0.4f);
            var fire = new HitData.DamageTypes { m_fire = 1f };
            var blunt = new HitData.DamageTypes { m_blunt = 1f };
            // Case order (idx): 0 common, fire, just under the threshold; 1 the same
            // dummy not frozen; 2 frozen but a blunt hit; 3 frozen, just over
            // its threshold; 4-7 magic and rare, just over and just under their tier's threshold.
            var got = new bool[8];
            // Each case writes its outcome into got and a reason string into whyx at its own
            // index, and the messages below append that reason.
            var whyx = new string[8];
            // Snapshot of the global execution counter. Only the difference is checked later, so
            // executions from earlier tests do not count.
            int before = HitVerdicts.Executions;
            // Arguments after the index are the health offset from the threshold (-0.01 puts it
            // under, 0.015 over), whether the dummy is frozen, the rarity, the hit's damage types
            // and a final flag.
            yield return ExCase(p, got, whyx, 0, -0.01f, true, ItemRarity.Common, fire, false);
            yield return ExCase(p, got, whyx, 1, -0.01f, false, ItemRarity.Common, fire, false);
            yield return ExCase(p, got, whyx, 2, -0.01f, true, ItemRarity.Common, blunt, false);
            yield return ExCase(p, got, whyx, 3, 0.015f, true, ItemRarity.Common, fire, false);
            yield return ExCase(p, got, whyx, 4, 0.015f, true, ItemRarity.Magic, fire, false);
            yield return ExCase(p, got, whyx, 5, -0.01f, true, ItemRarity.Magic, fire, false);
            yield return ExCase(p, got, whyx, 6, 0.015f, true, ItemRarity.Rare, fire, false);
            yield return ExCase(p, got, whyx, 7, -0.01f, true, ItemRarity.Rare, fire, false);
            // A rare's own line wins even AT the wearer's bar:
            // 11 % is below the common 12 % threshold but above the rare's own.
            var got2 = new bool[1];
            var why2 = new string[1];
            // The only difference from case 7 is the final true argument. Its result is reported
            // as 11 %, which is 0.01 under the common 12 %, not 0.01 under the rare tier's
            // threshold.
            yield return ExCase(p, got2, why2, 0, -0.01f, true, ItemRarity.Rare, fire, true);
            Rows();
            Ex(got[0], "frozen common enemy just below 12% after a fire hit: executed - " + whyx[0]);
            Ex(!got[1], "the same enemy not frozen: alive - " + whyx[1]);
            Ex(!got[2], "frozen, but a blunt hit without fire: alive - " + whyx[2]);
            Ex(!got[3], "frozen just above 12% after a fire hit: alive - " + whyx[3]);
            Ex(!got[4], "magic-given enemy just above its tier's threshold: alive - " + whyx[4]);
            Ex(got[5], "magic-given enemy just below its tier's threshold: executed - " + whyx[5]);
            Ex(!got[6], "rare-given enemy just above its tier's threshold: alive - " + whyx[6]);
            Ex(got[7], "rare-given enemy just below its tier's threshold: executed - " + whyx[7]);
            Ex(!got2[0], "rare-given enemy at 11% (below the common 12%, above its tier's threshold): alive - " + why2[0]);
            // Of the nine cases only 0, 5 and 7 expect an execution, so the delta must be exactly
            // 3. An execution in the extra rare case would make it 4.
            Ex(HitVerdicts.Executions - before == 3, string.Format("executions carried out: {0} (expected 3)", HitVerdicts.Executions - before));
            Ex(WaveFx.Shown[(int)WaveWhy.Instant] > 0, string.Format("execute effect shown {0} time(s)", WaveFx.Shown[(int)WaveWhy.Instant]));
        }
        /// Frostbite's stated behaviour: a flamed target under chill is frozen at
        /// once, loses no health while frozen though the burning time runs,
        /// and the burning hurts again after the thaw.
        static IEnumerator ExIce(Player p)
        {
            var fwd = p.transform.forward;
            // Spawned 3 units ahead of the player and turned to face back toward them.
            var t = RcSpawn("Greydwarf", p.transform.position + fwd * 3f, -fwd);
            // A missing dummy ends the coroutine at once, after one failing line.
            if (t == null) { Ex(false, "a dummy did not spawn"); yield break; }
            // 5000 health keeps a 400 burning far from lethal, so any loss can be measured without
            // the dummy dying.
            t.SetMaxHealth(5000f); t.SetHealth(5000f);
            Calm(new List<Character> { t });
            // A fresh DamageModifiers removes the Greydwarf's own resistances, so the burning
            // lands at full strength.
            t.m_damageModifiers = new HitData.DamageModifiers();
            // Waits the same ArenaBumpsMax span that WaitReady demands of a settled target.
            yield return W(ArenaBumpsMax);
            // Flame first, then cold.
            DamagingAilments.Give(Subject.Burning, t, p, 400f);
            yield return W(0.2f);
            // Cold comes after the flame, so the freeze happens on an already burning target.
            AilmentGauges.Hold(t, AilmentGauges.Kind.Chill);
            var f0 = AilmentGauges.Carrier(t, SEMan.s_statusEffectFrost);
            // A 30 s lifetime outlasts the 2.5 s measuring window, so the freeze cannot end on its
            // own during the check.
            if (f0 != null) f0.m_ttl = 30f; // a steady chill
            yield return W(0.2f);
            Ex(DamageNet.Has(t, SEMan.s_statusEffectFrost) && DamageNet.Has(t, SEMan.s_statusEffectBurning),
               string.Format("chill on a burning target: frozen {0}, burning {1} (both expected)",
                             DamageNet.Has(t, SEMan.s_statusEffectFrost), DamageNet.Has(t, SEMan.s_statusEffectBurning)));
            // Health, burning packets left and the frozen-tick counter are captured together. The
            // next check compares each of them after 2.5 s.
            var hp0 = t.GetHealth();
            var left0 = DamagingAilments.PacketsLeft(t, Subject.Burning);
            var swallow0 = AilmentDamage.FrozenTicks;
            yield return W(2.5f);
            var hp1 = t.GetHealth();
            var left1 = DamagingAilments.PacketsLeft(t, Subject.Burning);
            // Passes only if the target is still frozen, health moved by less than 0.01,
            // FrozenTicks rose (ticks were swallowed) and fewer burning packets remain (the
            // burning time kept running).
            Ex(DamageNet.Has(t, SEMan.s_statusEffectFrost) && Mathf.Abs(hp1 - hp0) < 0.01f
                   && AilmentDamage.FrozenTicks > swallow0 && left1 < left0,
               string.Format("2.5 s frozen: health {0:0.#} -> {1:0.#} (no loss), burning ticks swallowed {2}, burning left {3:0} -> {4:0} (its time runs)",
                             hp0, hp1, AilmentDamage.FrozenTicks - swallow0, left0, left1));
            // After the thaw the burning must cost more than 1 health over 2.5 s.
            AilmentGauges.Thaw(t);
            yield return W(2.5f);
            var hp2 = t.GetHealth();
            Ex(!DamageNet.Has(t, SEMan.s_statusEffectFrost) && hp2 < hp1 - 1f,
               string.Format("after the thaw: frozen {0}, health {1:0.#} -> {2:0.#} (the burning hurts again)",
                             DamageNet.Has(t, SEMan.s_statusEffectFrost), hp1, hp2));
            // Memory of Flame: frozen under burning.
            AilmentGauges.Hold(t, AilmentGauges.Kind.Chill);
            AilmentGauges.Carrier(t, SEMan.s_statusEffectFrost);
            DamagingAilments.Give(Subject.Burning, t, p, 400f);
            yield return W(0.2f);
            // Passes when FlameRelease returned no surge, or when the frost is gone after a surge.
            // A zero surge is therefore accepted.
            var surged = ElementWeaver.FlameRelease(t, p, 4f);
            Ex(surged <= 0f || !DamageNet.Has(t, SEMan.s_statusEffectFrost),
               string.Format("Memory of Flame: surge {0:0.#}, frozen after it {1} (False expected when it surged)",
                             surged, DamageNet.Has(t, SEMan.s_statusEffectFrost)));
            // The dummy is removed through ZNetScene so its network object goes too, and the short
            // wait lets that finish before the next test.
            ZNetScene.instance.Destroy(t.gameObject);
            yield return W(0.2f);
        }
        /// Frostbite's other half: with a 100 % instant freeze, a cold hit on a
        /// flamed target freezes it at once; on a target not burning it does not.
        static IEnumerator ExFreeze(Player p)
        {
            // A 1.0 instant-freeze row means any freeze failure in the burning pass points at the
            // burning condition, not at chance.
            Rows(new[] { FreezeRow(1.0f), new Mod(Stat.CritNoBonus, 1f, false) });
            yield return W(0.4f);
            var cold = new HitData.DamageTypes { m_frost = 2f };
            // The burning pass runs first (1, then 0). Each pass spawns its own dummy, so the
            // freeze from the first pass cannot carry into the second.
            for (int burning = 1; burning >= 0; burning--)
            {
                var fwd = p.transform.forward;
                var t = RcSpawn("Greydwarf", p.transform.position + fwd * 3f, -fwd);
                if (t == null) { Ex(false, "a dummy did not spawn"); yield break; }
                t.SetMaxHealth(3000f); t.SetHealth(3000f);
                Calm(new List<Character> { t });
                t.m_damageModifiers = new HitData.DamageModifiers();
                yield return W(0.2f);
                // Only the first pass gets 200 burning. The second pass is the control with no
                // burning.
                if (burning == 1) DamagingAilments.Give(Subject.Burning, t, p, 200f);
                yield return W(0.2f);
                // Captured before the cold hit, so the check can tell that the target was burning
                // when struck.
                var wasBurning = DamageNet.Has(t, SEMan.s_statusEffectBurning);
                // A bare unarmed hit of 2 frost from the player, aimed at the dummy's centre.
                var hit = new HitData();
                hit.m_skill = Skills.SkillType.Unarmed;
                hit.m_point = t.GetCenterPoint(); hit.m_dir = fwd;
                hit.m_damage = cold;
                hit.SetAttacker(p);
                t.Damage(hit);
                yield return W(0.4f);
                var frozen = DamageNet.Has(t, SEMan.s_statusEffectFrost);
                var burned = DamageNet.Has(t, SEMan.s_statusEffectBurning);
                // The chill gauge and HitVerdicts.LastFreezeChance only feed the messages, to show
                // why a freeze did or did not happen.
                var gauge = AilmentGauges.Level(t, AilmentGauges.Kind.Chill);
                if (burning == 1)
                {
                    Ex(wasBurning, "the dummy was burning before the cold hit");
                    Ex(frozen && burned,
                       string.Format("burning target, 100% instant freeze, one 2-cold hit: frozen {0}, still burning {1}, chill gauge {2:P0} (chance read {3:P0})",
                                     frozen, burned, gauge, HitVerdicts.LastFreezeChance));
                }
                else
                    Ex(!frozen, string.Format("target not burning: a 2-cold hit does not freeze it at once (frozen {0}, gauge {1:P0}, chance read {2:P0})",
                                              frozen, gauge, HitVerdicts.LastFreezeChance));
                ZNetScene.instance.Destroy(t.gameObject);
                yield return W(0.2f);
            }
            Rows();
        }
        /// <summary>
        /// Waits until the target has rested on the ground for ArenaBumpsMax, or gives up after max
        /// real seconds (6 by default).
        /// </summary>
        static IEnumerator WaitReady(Character c, float max = 6f)
        {
            // Cleared first, so a caller never reads a verdict left over from an earlier target.
            targetReady = false;
            targetWhy = "";
            var t0 = Time.realtimeSinceStartup;
            var still = 0f;
            // With a null target the first loop pass sets "target gone" and ends at once.
            var last = c != null ? c.transform.position : Vector3.zero;
            while (Time.realtimeSinceStartup - t0 < max)
            {
                // A dead, destroyed or network-invalid target ends the wait with targetReady still
                // false.
                if (c == null || c.IsDead() || c.m_nview == null || !c.m_nview.IsValid())
                {
                    targetWhy = "target gone";
                    yield break;
                }
                var now = c.transform.position;
                // 0.0009 is 0.03 squared, so a frame counts as still when the target moved under
                // 0.03 units and is grounded. At 60 fps each still frame adds about 0.017 s. Any
                // larger move resets the tally to zero.
                still = c.IsOnGround() && (now - last).sqrMagnitude < 0.0009f
                          ? still + Time.unscaledDeltaTime
                          : 0f;
                last = now;
                // Real time and unscaled deltas are used, so a changed Time.timeScale does not
                // stretch or shrink the wait. The timeout message reports the scale.
                if (still >= ArenaBumpsMax)
                {
                    targetReady = true;
                    targetWhy = string.Format("settled after {0:0.0} s", Time.realtimeSinceStartup - t0);
                    yield break;
                }
                yield return null;
            }
            targetWhy = string.Format("not settled in {0:0} s (on ground {1}, timeScale {2:0.##})",
                                      max, c.IsOnGround(), Time.timeScale);
        }
        /// First-kill guarantees: a named boss's FIRST real
        /// kill also gives its own table - uncut blanks of the kill's level, for
        /// this player, on the ground. Repeat kills are measured against the
        /// regular rates: the bosses' own line (25 %) with the currency share on top.
        static IEnumerator FirstKill1208Step(Player p)
        {
            // acBad is reset here and reported together with ErrStop on the closing line, so the
            // step's pass or fail count covers only this step.
            ErrStart(); acBad = 0;
            Clear(p);
            // God mode keeps the player alive through the boss fight and the arena work.
            p.SetGodMode(true);
            yield return ToArena(p);
            LootCatalog.Ensure();
            var named = new[] { "Eikthyr", "gd_king", "Bonemass", "Dragon", "GoblinKing", "SeekerQueen",
                                "Fader", "FrozenKing_p3", "PT_MistMother", "PT_Rungard", "PT_Morgrim" };
            // A boss whose gift list does not hold exactly one table is named in the message.
            var missing = named.Where(b => FirstKillGifts.Of(b).Count != 1).ToList();
            Ac(missing.Count == 0, "every boss has its first-kill table: "
                  + (missing.Count == 0 ? "all " + named.Length : "missing " + string.Join(AgComma, missing)));
            // Every first-kill table entry must be an id in GemIds.
            Ac(LootCatalog.Tables.Where(t => t.FirstKill)
                  .All(t => t.Entries.All(e => GemIds.Contains(e.Id))),
               "first-kill tables hold uncut gems and chisels only");
            Ac(LootCatalog.Tables.Where(t => t.FirstKill)
                  .All(t => t.Entries.All(e => e.Id != "PT_GemPatternChisel")),
               "no chisels in the guarantees (owner 08.12.2026)");
            // Forget clears earlier grants for this player, so Give below behaves as a first kill.
            FirstKillGifts.Forget(p, "Eikthyr");
            FirstKillGifts.Forget(p, "Dragon");
            // The drop itself: blanks of the kill's level, this player, on the ground.
            var spot = p.transform.position + p.transform.forward * 3f;
            var got = FirstKillGifts.Give(p, "Eikthyr", spot, 5);
            // Names are sorted so the ordered comparison with the alphabetical pair below holds
            // whatever order Give returns.
            var names = got.Select(i => i.m_dropPrefab.name).OrderBy(n => n).ToList();
            yield return W(0.5f);
            // Counts gem drops within 4 units of the drop spot after half a second, so the ground
            // count matches what this Give placed.
            var ground = UnityEngine.Object.FindObjectsByType<ItemDrop>(UnityEngine.FindObjectsSortMode.None)
                            .Where(d => Vector3.Distance(d.transform.position, spot) < 4f
                                        && FirstKillGifts.IsGem(d)).ToList();
            Ac(names.SequenceEqual(new[] { "PT_GemUncutSupport", "PT_GemUncutTrigger" }) && ground.Count == 2
                  && ground.All(d => PersonalDrops.Owner(d.m_itemData) == p.GetPlayerID()),
               string.Format("Eikthyr's first kill: a support and a trigger blank on the ground, left for this character: {0}; on the ground {1}",
                             string.Join(AgComma, names), ground.Count));
            // Repeating the same boss and level for the same player must return nothing.
            Ac(FirstKillGifts.Give(p, "Eikthyr", spot, 5).Count == 0, "the second kill gives no guarantee");
            // Ownership: the drop wears the mark, so another character may not pick it up.
            if (ground.Count > 0)
            {
                var d0 = ground[0];
                // Overwrites the owner mark with another id, and Save stores it on the drop, so
                // the pickup must be refused.
                d0.m_itemData.m_customData["pt.loot.for"] = "12345";
                d0.Save();
                Ac(!p.Pickup(d0.gameObject, false, false), "another player's drop is not picked up");
                // Restores this player's id before the second pickup, which must succeed.
                d0.m_itemData.m_customData["pt.loot.for"] = p.GetPlayerID().ToString();
                d0.Save();
                var took = p.Pickup(d0.gameObject, false, false);
                yield return W(0.3f);
                // After pickup every inventory item must report owner 0, which shows the mark is
                // stripped on pickup.
                Ac(took
                      && p.GetInventory().GetAllItems().Any(i => PassiveTree.Gems.GemItems.IsUncut(i))
                      && p.GetInventory().GetAllItems().All(i => PersonalDrops.Owner(i) == 0L),
                   string.Format("own drop picked up ({0}), the mark gone", took));
            }
            // Clears leftover gem drops so the next count near the spot starts from zero.
            foreach (var d in UnityEngine.Object.FindObjectsByType<ItemDrop>(UnityEngine.FindObjectsSortMode.None)
                                  .Where(d => FirstKillGifts.IsGem(d)))
                d.m_nview?.Destroy();
            // Moder at level 120: the effect and support blanks come out at the level's rank.
            var high = FirstKillGifts.Give(p, "Dragon", spot, 120);
            // The expected quality comes from RankForLevel, so the check follows any change to the
            // rank scale.
            var want = PassiveTree.Gems.GemItems.RankForLevel(120);
            Ac(high.Count == 2 && high.All(i => PassiveTree.Gems.GemItems.IsUncut(i) && i.m_quality == want),
               string.Format("Moder at level 120: effect and support blanks at rank {0}: ", want)
                  + string.Join(AgComma, high.Select(i => i.m_dropPrefab.name + " r" + i.m_quality)));
            yield return W(0.3f);
            foreach (var d in UnityEngine.Object.FindObjectsByType<ItemDrop>(UnityEngine.FindObjectsSortMode.None)
                                  .Where(d => FirstKillGifts.IsGem(d)))
                d.m_nview?.Destroy();

            // The REAL path: kill a main boss for this player, see their things.
            Clear(p);
            FirstKillGifts.Forget(p, "Eikthyr");
            // Remembers whether the world already had the key, so the cleanup below removes only a
            // key this test caused.
            var hadKey = ZoneSystem.instance.GetGlobalKey("defeated_eikthyr");
            var prefab = ZNetScene.instance.GetPrefab("Eikthyr");
            // A real boss spawned 6 units ahead and given 1.5 s to settle before the hit.
            var boss = UnityEngine.Object.Instantiate(prefab,
                p.transform.position + p.transform.forward * 6f, Quaternion.identity).GetComponent<Character>();
            yield return W(1.5f);
            var hit = new HitData();
            // Ten million generic damage is meant to kill in one hit, so the drop comes from the
            // normal death path.
            hit.m_damage.m_damage = 10000000f;
            hit.m_point = boss.transform.position;
            hit.SetAttacker(p);
            boss.Damage(hit);
            List<ItemDrop> mine = null;
            // Polls every 0.25 s for up to 6 s of game time and stops early once two gems owned by
            // this player appear.
            float until = Time.time + 6f;
            while (Time.time < until)
            {
                mine = UnityEngine.Object.FindObjectsByType<ItemDrop>(UnityEngine.FindObjectsSortMode.None)
                    .Where(d => FirstKillGifts.IsGem(d) && PersonalDrops.Owner(d.m_itemData) == p.GetPlayerID()).ToList();
                if (mine.Count >= 2) break;
                yield return W(0.25f);
            }
            var mNames = mine.Select(d => d.m_itemData.m_dropPrefab.name).ToList();
            Ac(boss == null || boss.IsDead(), "the test Eikthyr died");
            // Also requires the player's unique key for this boss's gift, which shows the grant
            // was recorded and not only dropped.
            Ac(mNames.Contains("PT_GemUncutTrigger") && mNames.Contains("PT_GemUncutSupport")
               && p.HaveUniqueKey("pt_loot_firstkill_eikthyr-first-gems"),
               "a real kill of Eikthyr left its guarantee for this character: " + string.Join(AgComma, mNames));
            foreach (var d in mine) d.m_nview?.Destroy();
            if (!hadKey) ZoneSystem.instance.RemoveGlobalKey("defeated_eikthyr");
            // The rates, measured with drops simulated: nothing spawns.
            LootDrops.Simulating = true;
            try
            {
                var pos = p.transform.position;
                // The repeat-kill rate as Eikthyr and Fader drop: 25 % plus the currency share.
                float hostile = Trials(i => LootDrops.KillContext(p, "boss", "t" + i, pos,
                        Heightmap.Biome.Meadows, 5, 0, "Eikthyr"), 3000);
                float deep = Trials(i => LootDrops.KillContext(p, "boss", "t" + i, pos,
                        Heightmap.Biome.AshLands, 250, 0, "Fader"), 3000);
                Ac(hostile > 0.25f && hostile < 0.40f, string.Format(
                    "Eikthyr's repeat kill: {0:0.###} gems per kill (25% table + the currency share)", hostile));
                Ac(deep > 0.25f && deep < 0.40f, string.Format(
                    "Fader's repeat kill: {0:0.###} gems per kill (the same 25%: the rank grows, not the chance)", deep));
                var chest = Trials(i =>
                {
                    // The chest name is set on the context after ChestContext builds it. The
                    // 4000-chest rate must fall between 0.08 and 0.16.
                    var c = LootDrops.ChestContext(p, false, Heightmap.Biome.Meadows, pos, "c" + i);
                    c.Chest = "TreasureChest_meadows";
                    return c;
                }, 4000);
                Ac(chest > 0.08f && chest < 0.16f, string.Format(
                    "a world chest: {0:0.###} gems per chest (8% + the currency share, was ~0.022)", chest));
            }
            finally { LootDrops.Simulating = false; }
            // Forgets the grants again, so this player can receive these first-kill gifts on a
            // later run.
            FirstKillGifts.Forget(p, "Eikthyr");
            FirstKillGifts.Forget(p, "Dragon");
            Clear(p);
            Line("  firstkill1208: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }
    }
}
