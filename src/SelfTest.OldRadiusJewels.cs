/*
 * Runs a coroutine self-test of the radius jewels. It empties every socket and looks for a short
 * route to a socket whose area holds a free notable and no taken one. For each jewel it then
 * compares the effect with the radius free against the effect after that notable is allocated. A
 * RadiusRun object carries the shared state through every yield: player, progress, socket,
 * notable, spawned characters and failure count. The outer finally restores config toggles, stat
 * rows, allocations, gems and spawned characters, and the last lines print a summary and the error
 * count gathered between ErrStart and ErrStop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Radius jewels: each jewel is checked armed and again with a notable
        // allocated in its radius.
        private static IEnumerator RadiusJewelsStep(Player p)
        {
            // The RadiusRun helpers used below (Equip, SetNotable, Spawn, Strike, Summon,
            // ArmorWear) read p and pr from this object, so both must be set before any helper
            // runs.
            RadiusRun run = new RadiusRun();
            run.p = p;
            // The error capture starts here and ErrStop reads it on every way out of the step, so
            // errors raised anywhere in the step are counted.
            ErrStart();
            // bad counts failures. The affix loop below adds to it directly, and the summary reads
            // OK only while it is zero.
            run.bad = 0;
            run.pr = Progress.Current;
            // Every occupied socket is emptied first, so that no earlier gem sits in a radius and
            // changes whether a jewel reads armed or off.
            foreach (Node n in Tree.Nodes.Values)
            {
                if (n.Size == NodeSize.Socket && Jewels.GemIn(run.p, n.Id) != null)
                    Jewels.TakeOut(run.p, n.Id);
            }
            // With no path chosen, the first path in TreePaths.All is chosen and the step yields
            // W(ArenaBumpsMax) before it resolves a gate.
            if (TreePaths.Chosen == null)
            {
                TreePaths.Choose(TreePaths.All[0]);
                yield return W(ArenaBumpsMax);
            }
            // The chosen path's gate is used only when no gate in Tree.Gates passes OwnsGate.
            run.own = Tree.Gates.FirstOrDefault(run.OwnsGate)
                ?? TreePaths.GateOf(TreePaths.Chosen);
            // Holds only the ids this step added itself, because Allocated.Add returns false for
            // ids already allocated. Cleanup then removes these and leaves the character's own
            // allocations in place.
            var allocated = new HashSet<string>();
            run.socket = null;
            run.notable = null;
            // A socket whose area has a free notable and no allocated one.
            Jewels.Gem gem = run.FindGem("PT_Jewel_WanderingHearth");
            // Up to eight socket routes are tried, shortest first. Sockets with no route (RouteTo
            // returns null) are dropped, and each route ends at its socket.
            foreach (var route in Tree.Nodes.Values
                         .Where(n => n.Size == NodeSize.Socket)
                         .Select(run.RouteTo)
                         .Where(r => r != null)
                         .OrderBy(r => r.Count)
                         .Take(8))
            {
                // The route's first id is skipped and every later id up to the socket is
                // allocated. Example: for [g, a, b, s] with a already allocated, only b and s are
                // recorded.
                foreach (string id in route.Skip(1))
                {
                    if (run.pr.Allocated.Add(id))
                        allocated.Add(id);
                }
                // Derived state is refreshed after Allocated changes and before the probe gem is
                // placed and the areas are read.
                run.pr.AfterChange();
                Jewels.Place(run.p, route.Last(), gem, false);
                yield return W(ArenaBumpsMax);
                // The area whose Sockets list contains this socket gives the cluster. When no area
                // matches, the cluster is empty and the socket is rejected.
                TreeAreas.Area area = TreeAreas.Jewels_(run.pr, true)
                    .FirstOrDefault(ar => ar.Sockets.Contains(route.Last()));
                List<Node> cluster = area == null ? new List<Node>() : TreeAreas.Members(area);
                Node free = cluster.FirstOrDefault(run.IsFreeNotable);
                bool any = cluster.Any(run.IsTakenNotable);
                // A socket is accepted only when no notable in its radius is taken, so the jewel
                // can arm, and one is free, so SetNotable can later turn it off. The accepted
                // route stays allocated for the whole test.
                if (!any && free != null)
                {
                    run.socket = route.Last();
                    run.notable = free;
                    break;
                }
                // A rejected socket loses its gem and its route's allocations, so routes never
                // pile up on each other.
                Jewels.TakeOut(run.p, route.Last());
                foreach (string id in allocated)
                    run.pr.Allocated.Remove(id);
                allocated.Clear();
                run.pr.AfterChange();
            }
            // The step ends here, before the try, so no config or row has been changed yet and the
            // loop has already undone every route it tried.
            if (run.socket == null)
            {
                Line("  ! radiusjewels: no socket with a free notable and no allocated notable in radius");
                ErrStop();
                yield break;
            }
            // The probe gem comes out, and each Equip below places the jewel under test in this
            // socket.
            Jewels.TakeOut(run.p, run.socket);
            Line("  socket " + run.socket + ", notable for the off check " + run.notable.Id + " '" + run.notable.Name + "'"
                + ", Hugin's Memory check still reads Armed");
            run.made = new List<Character>();
            // The shield and vanilla-summons settings are saved for the finally block and switched
            // off for the test.
            bool shield = Plugin.ShieldEnabled.Value;
            Plugin.ShieldEnabled.Value = false;
            bool guards = StarterStaves.VanillaSummons;
            if (StarterStaves.VanillaSummonsSetting != null) StarterStaves.VanillaSummonsSetting.Value = false;
            // A flat +1000 max health row, applied through Rows during the Winter's Debt hits.
            Mod hp = new Mod(Stat.MaxHealthFlat, 1000f, false) { Form = Form.Flat };
            bool done = false;
            try
            {
                // The pattern for every jewel: check it armed, SetNotable(true) to allocate the
                // found notable in radius and check it off, then SetNotable(false) to free that
                // notable again.
                yield return run.Equip("PT_Jewel_HuginsMemory");
                run.Check(HuginsMemory.Armed(run.pr), "Hugin's Memory armed with the generalised check: " + HuginsMemory.Armed(run.pr));
                yield return run.SetNotable(true);
                run.Check(!HuginsMemory.Armed(run.pr), "Hugin's Memory off with a notable in radius: armed " + HuginsMemory.Armed(run.pr));
                yield return run.SetNotable(false);

                Rows();
                // Rested is removed before the jewel goes in, so the first check shows that the
                // jewel does not grant Rested by itself.
                run.p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectRested, true);
                yield return run.Equip("PT_Jewel_WanderingHearth");
                run.Check(RadiusJewels.Armed(run.pr, "PT_Jewel_WanderingHearth")
                    && run.p.GetSEMan().GetStatusEffect(SEMan.s_statusEffectRested) == null,
                    "Wandering Hearth armed, gives no Rested by itself");
                // Rested is added by hand. The same rested object is read after each wait, so
                // growth in m_time shows the timer running. Example: 0.50 -> 2.50 over 2 s is 2.0
                // > 1.5, which passes.
                run.p.GetSEMan().AddStatusEffect(SEMan.s_statusEffectRested, true, 0, 0f, -1);
                yield return W(0.5f);
                StatusEffect rested = run.p.GetSEMan().GetStatusEffect(SEMan.s_statusEffectRested);
                float t0 = rested == null ? -1f : rested.m_time;
                float ttl = rested == null ? -1f : rested.m_ttl;
                yield return W(2f);
                float t1 = rested == null ? -1f : rested.m_time;
                run.Check(rested != null && t1 - t0 > 1.5f, "Wandering Hearth armed: Rested timer " + t0.ToString("0.00")
                    + " -> " + t1.ToString("0.00") + " over 2 s (ttl " + ttl.ToString("0") + "), runs as the game's own");
                // With the notable allocated, the same object must still advance by more than 1.5
                // over 2 s.
                yield return run.SetNotable(true);
                t0 = rested == null ? -1f : rested.m_time;
                yield return W(2f);
                t1 = rested == null ? -1f : rested.m_time;
                run.Check(rested != null && t1 - t0 > 1.5f, "Wandering Hearth with a notable in radius: Rested timer "
                    + t0.ToString("0.00") + " -> " + t1.ToString("0.00") + " over 2 s, runs");
                yield return run.SetNotable(false);

                // Rested is cleared so it does not carry into the flame check and later checks.
                run.p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectRested, true);
                yield return run.Equip("PT_Jewel_FlameWithoutABurial");
                Character placed = run.Spawn();
                yield return W(0.5f);
                yield return run.Settle(placed);
                // flameLeft, flameLine and flameSpirit are read after Settle. Armed: the packet is
                // marked spirit, the last tick deals spirit and no fire, and some time is left.
                // leftArmed is kept for the off comparison.
                HitData.DamageTypes last = DamagingAilments.LastTick;
                float leftArmed = flameLeft;
                string lineArmed = flameLine;
                bool spiritArmed = flameSpirit;
                run.Check(spiritArmed && last.m_spirit > 0f && last.m_fire <= 0f && leftArmed > 0f,
                    "Flame armed: " + lineArmed + ", last tick spirit " + last.m_spirit.ToString("0.##")
                    + ", fire " + last.m_fire.ToString("0.##") + ", packet marked spirit " + spiritArmed);
                yield return run.SetNotable(true);
                // The first target is removed before a fresh one is spawned, so the off reading
                // comes from its own target.
                Gone(run.made);
                run.made.Clear();
                yield return W(0.4f);
                placed = run.Spawn();
                yield return W(0.5f);
                yield return run.Settle(placed);
                last = DamagingAilments.LastTick;
                // Off: the tick deals fire and no spirit, and the remaining time is within
                // ArenaBumpsMax of the armed run, so the notable changes only the damage type.
                run.Check(!flameSpirit && last.m_fire > 0f && last.m_spirit <= 0f
                    && Mathf.Abs(flameLeft - leftArmed) < ArenaBumpsMax,
                    "Flame with a notable in radius: " + flameLine + ", last tick spirit " + last.m_spirit.ToString("0.##")
                    + ", fire " + last.m_fire.ToString("0.##") + " (same duration " + leftArmed.ToString("0.00")
                    + " = " + flameLeft.ToString("0.00") + ")");
                yield return run.SetNotable(false);
                Gone(run.made);
                run.made.Clear();

                // Winter's Debt: the paid share of damage taken, spread
                // over the entry seconds. With a notable in radius: taken as it lands.
                float debtShare = Tunables.Of("winter-debt.share");
                // debtShare and debtTime come from Tunables, and every expected number below is
                // derived from them.
                float debtTime = Tunables.Of("winter-debt.seconds");
                Rows(hp);
                yield return run.Equip("PT_Jewel_WintersDebt");
                // The off run goes first: lostA is the plain loss from a 100 strike and the
                // baseline for all later Winter's Debt expectations. No packet may stay open.
                yield return run.SetNotable(true);
                run.p.SetHealth(run.p.GetMaxHealth());
                yield return W(0.4f);
                float lostA = run.Strike(100f);
                yield return W(0.5f);
                run.Check(WintersDebt.Open == 0 && lostA > 1f,
                    "Winter's Debt with a notable in radius: hit lost " + lostA.ToString("0.##")
                    + ", packets open " + WintersDebt.Open);
                yield return run.SetNotable(false);
                run.p.SetHealth(run.p.GetMaxHealth());
                yield return W(0.4f);
                // Reset zeroes PaidTotal and Open, so the sums that follow cover only this strike.
                WintersDebt.Reset();
                float lostB = run.Strike(100f);
                // Example: lostA 40, share 0.5, 4 s. Then lostB should be 20, paidHalf about 10 at
                // 2 s (tolerance 5), and totalNow 20 after a further 2.6 s. The extra 0.6 s gives
                // the last payment time to land.
                yield return W(debtTime * 0.5f);
                float paidHalf = WintersDebt.PaidTotal;
                yield return W(debtTime * 0.5f + 0.6f);
                float totalNow = WintersDebt.PaidTotal;
                run.Check(Mathf.Abs(lostB - lostA * (1f - debtShare)) < 0.6f,
                    "Winter's Debt armed: hit lost " + lostB.ToString("0.##") + " now (plain " + lostA.ToString("0.##")
                    + ", " + debtShare.ToString("P0") + " deferred -> expected " + (lostA * (1f - debtShare)).ToString("0.##") + ")");
                run.Check(Mathf.Abs(paidHalf - lostA * debtShare * 0.5f) < lostA * debtShare * 0.25f,
                    "Winter's Debt: paid " + paidHalf.ToString("0.##") + " halfway (expected about "
                    + (lostA * debtShare * 0.5f).ToString("0.##") + "), evenly");
                run.Check(Mathf.Abs(totalNow - lostA * debtShare) < 0.6f && WintersDebt.Open == 0,
                    "Winter's Debt: paid " + totalNow.ToString("0.##") + " in total over " + debtTime.ToString("0.#")
                    + " s (deferred " + (lostA * debtShare).ToString("0.##") + "), total unchanged, packets open " + WintersDebt.Open);

                // Winter's Debt below endurance: the reduction is taken once,
                // then the share is split between now and later.
                Mod steadfast = new Mod(Stat.SteadfastThresholdFlat, 100000f, false) { Form = Form.Flat };
                // A very large steadfast threshold row, so Endurance.Reduction reads above zero,
                // which this check requires.
                Rows(hp, steadfast);
                yield return W(0.5f);
                run.p.SetHealth(run.p.GetMaxHealth());
                yield return W(ArenaBumpsMax);
                float red = Endurance.Reduction(Progress.Current.Stats);
                WintersDebt.Reset();
                float lostC = run.Strike(100f);
                yield return W(debtTime + 0.6f);
                float totalRed = WintersDebt.PaidTotal;
                // The reduction applies once to the whole hit before the split. Example: lostA 40
                // and red 0.25 give 30, which share 0.5 splits into 15 now and 15 paid later.
                float wantNow = lostA * (1f - red);
                run.Check(red > 0f && Mathf.Abs(lostC - wantNow * (1f - debtShare)) < 0.6f
                    && Mathf.Abs(totalRed - wantNow * debtShare) < 0.6f,
                    "Winter's Debt below endurance (" + red.ToString("P0") + "): lost " + lostC.ToString("0.##")
                    + " now, " + totalRed.ToString("0.##") + " paid later (reduced once: " + (wantNow * (1f - debtShare)).ToString("0.##")
                    + " + " + (wantNow * debtShare).ToString("0.##") + ")");
                // The steadfast row is dropped so later checks run without the endurance
                // reduction.
                Rows(hp);
                yield return W(0.4f);

                WintersDebt.Reset();
                // A hand-built Poisoned hit through ApplyDamage. It must open no packet and defer
                // nothing.
                HitData dot = new HitData();
                dot.m_point = run.p.GetCenterPoint();
                dot.m_hitType = HitData.HitType.Poisoned;
                dot.m_damage.m_poison = 20f;
                run.p.ApplyDamage(dot, false, false, HitData.DamageModifier.Normal);
                yield return W(ArenaBumpsMax);
                run.Check(WintersDebt.Open == 0 && WintersDebt.DeferredTotal == 0f,
                    "Winter's Debt: a poison tick is not an enemy hit: open " + WintersDebt.Open
                    + ", deferred " + WintersDebt.DeferredTotal.ToString("0.##"));
                WintersDebt.Reset();
                run.p.SetHealth(run.p.GetMaxHealth());

                // The Empty Throne: skeletons from the bone staff.
                Mod eitr = new Mod(Stat.MaxEitrFlat, 2500f, false) { Form = Form.Flat };
                // A +0.5 increased-damage row limited by Overs to Companion. It is added later to
                // show that companion rows reach the skeletons.
                Mod chip = new Mod(Stat.DamagePct, 0.5f, false) { Form = Form.Inc };
                chip.Overs = new[] { Subject.Companion };
                // rig is passed by ref to Summon, BoneBlow and ArmorWear and carries the staff
                // call, the dummy target and the chest between them.
                StaffRig rig = default(StaffRig);
                rig.call = StarterStaves.CallOf("PT_StaffBoneCall");
                Rows(eitr);
                // Every Rows change in this part is followed by RecomputeFood.
                Effects.RecomputeFood(run.p);
                yield return run.Equip("PT_Jewel_EmptyThrone");
                // The notable is allocated first. Two summons must both stand with damage more x1,
                // and maxBefore and factorBefore become the baseline for the armed ratio.
                yield return run.SetNotable(true);
                yield return W(ArenaFlat);
                run.DismissAll();
                yield return W(1.5f);
                Character first = run.Summon(ref rig);
                yield return W(0.4f);
                run.Summon(ref rig);
                yield return W(1.6f);
                int count = Mine(run.p).Count;
                float maxBefore = first == null ? 0f : first.GetMaxHealth();
                float moreBefore = CreatureBonuses.DamageMore(first);
                // If first is null, maxBefore is 0 and the check fails. factorBefore then defaults
                // to 1, so the later division by it stays defined.
                float factorBefore = first == null ? 1f : CreatureBonuses.HealthFactor(first);
                run.Check(count == 2 && maxBefore > 0f && Mathf.Abs(moreBefore - 1f) < 0.01f,
                    "The Empty Throne with a notable in radius: " + count + " skeletons, max health " + maxBefore.ToString("0")
                    + ", damage more x" + moreBefore.ToString("0.##") + " (no change, two stand)");
                run.DismissAll();
                yield return W(0.5f);
                yield return run.SetNotable(false);
                yield return W(1.3f);
                Character armed = run.Summon(ref rig);
                yield return W(1.5f);
                float maxArmed = armed == null ? 0f : armed.GetMaxHealth();
                float factorArmed = armed == null ? 0f : CreatureBonuses.HealthFactor(armed);
                float healthMore = CreatureBonuses.SkeletonHealth(run.pr.Stats);
                // Max(0.1) keeps the division finite. The health ratio must match the change in
                // HealthFactor within 3%, while healthMore must read x2 on its own. Example:
                // factor 1.0 -> 2.2 needs a ratio near 2.2.
                float ratio = maxArmed / Mathf.Max(0.1f, maxBefore);
                run.Check(armed != null && Mathf.Abs(healthMore - 2f) < 0.01f
                    && Mathf.Abs(ratio / (factorArmed / factorBefore) - 1f) < 0.03f,
                    "The Empty Throne armed: max health " + maxArmed.ToString("0") + " vs " + maxBefore.ToString("0")
                    + " without (x" + ratio.ToString("0.##") + "); health more x" + healthMore.ToString("0.##")
                    + " (expected x2), the rest is the character's companion rows: factor " + factorBefore.ToString("0.##")
                    + " -> " + factorArmed.ToString("0.##"));
                float damageMore = CreatureBonuses.DamageMore(armed);
                run.Check(Mathf.Abs(damageMore - 2f) < 0.01f,
                    "The Empty Throne armed: damage more x" + damageMore.ToString("0.##") + " (expected x2)");
                // A second armed summon. Both are logged every 0.5 s for 3 s, after which only the
                // second may stand.
                Character second = run.Summon(ref rig);
                for (int i = 0; i < 6; i++)
                {
                    yield return W(0.5f);
                    Line("    " + (0.5f * (i + 1)).ToString("0.0") + " s after the second summon: first " + run.Describe(armed)
                        + "; second " + run.Describe(second) + "; mine " + Mine(run.p).Count);
                }
                List<Character> mine = Mine(run.p);
                run.Check(mine.Count == 1 && mine[0] == second,
                    "The Empty Throne armed: second summon leaves " + mine.Count + " skeleton(s), the new one standing " + mine.Contains(second));
                Character standing = Mine(run.p).FirstOrDefault();
                // incBefore is the increase before chip is added. Example: 0.3 -> 0.8 gives a rise
                // of 0.5 and passes; -1 marks a missing skeleton.
                float incBefore = standing == null ? -1f : CreatureBonuses.DamageIncrease(standing);
                Rows(eitr, chip);
                Effects.RecomputeFood(run.p);
                yield return W(1.5f);
                float incAfter = standing == null ? -1f : CreatureBonuses.DamageIncrease(standing);
                run.Check(standing != null && Mathf.Abs(incAfter - incBefore - 0.5f) < 0.01f,
                    "The Empty Throne armed: Companion-chip damage row reaches the skeleton: increase " + incBefore.ToString("0.##")
                    + " -> " + incAfter.ToString("0.##") + " with +0.5 (expected a rise of 0.5)");
                Rows(eitr);
                Effects.RecomputeFood(run.p);
                yield return W(ArenaFlat);
                // A boar with 100000 health is placed 10 ahead of the player as the blow target.
                // It joins made so that Gone removes it.
                rig.dummy = RaMob("Boar", run.p.transform.position + Fw(run.p) * 10f, 100000f);
                if (rig.dummy != null) run.made.Add(rig.dummy);
                yield return W(0.8f);
                Character striker = Mine(run.p).FirstOrDefault();
                float blowArmed = 0f;
                float incArmed = striker == null ? 0f : CreatureBonuses.DamageIncrease(striker);
                if (striker != null && rig.dummy != null)
                {
                    blowArmed = BoneBlow(striker, ref rig);
                    yield return W(0.4f);
                }
                run.Check(blowArmed > 0f,
                    "The Empty Throne armed: a 40 blunt blow from the skeleton takes " + blowArmed.ToString("0.##"));
                run.DismissAll();
                yield return W(0.6f);
                yield return run.SetNotable(true);
                yield return W(1.3f);
                Character plain = run.Summon(ref rig);
                yield return W(ArenaFlat);
                float incPlain = plain == null ? 0f : CreatureBonuses.DamageIncrease(plain);
                float blowPlain = 0f;
                if (plain != null && rig.dummy != null)
                {
                    blowPlain = BoneBlow(plain, ref rig);
                    yield return W(0.4f);
                }
                // The expected armed-to-plain blow ratio is x2 times the change in companion
                // increase. Example: increases 1.0 armed and 0.5 plain give 2 * 2 / 1.5 = 2.67;
                // the check allows a 5% deviation.
                float expected = 2f * (1f + incArmed) / (1f + incPlain);
                run.Check(blowPlain > 0f && Mathf.Abs(blowArmed / blowPlain / expected - 1f) < 0.05f,
                    "The Empty Throne: the same blow " + blowPlain.ToString("0.##") + " without the jewel, " + blowArmed.ToString("0.##")
                    + " armed (x" + (blowPlain > 0f ? blowArmed / blowPlain : 0f).ToString("0.##")
                    + "; expected x2 and the companion rows: increase " + incPlain.ToString("0.##") + " -> " + incArmed.ToString("0.##")
                    + ", x" + expected.ToString("0.##") + ")");
                run.DismissAll();
                yield return W(0.5f);
                yield return run.SetNotable(false);

                // Oath of Iron: armour wear taken down by the endurance reduction.
                Rows(steadfast);
                // The steadfast row is applied again so that Endurance.Reduction is above zero for
                // the armour check.
                yield return W(0.4f);
                yield return run.Equip("PT_Jewel_OathOfIron");
                rig.chest = GiveRaw(run.p, "ArmorIronChest");
                run.p.EquipItem(rig.chest, true);
                yield return run.SetNotable(true);
                // wearPlain is read with the notable allocated, and wearArmed with it free must
                // equal wearPlain * (1 - reduction). Example: 1.0 wear and a reduction of 0.2
                // expect 0.8, within 0.05.
                float wearPlain = run.ArmorWear(ref rig);
                yield return run.SetNotable(false);
                yield return W(ArenaBumpsMax);
                float reduction = Endurance.Reduction(Progress.Current.Stats);
                float wearArmed = run.ArmorWear(ref rig);
                run.Check(wearPlain > 0f && reduction > 0f && Mathf.Abs(wearArmed - wearPlain * (1f - reduction)) < 0.05f,
                    "Oath of Iron armed: armour wear " + wearArmed.ToString("0.##") + " vs " + wearPlain.ToString("0.##")
                    + " with a notable in radius (reduction " + reduction.ToString("P0") + " -> expected "
                    + (wearPlain * (1f - reduction)).ToString("0.##") + ")");
                // A second off reading must return to wearPlain, which shows that the armed
                // reduction leaves no lasting change.
                yield return run.SetNotable(true);
                float wearAgain = run.ArmorWear(ref rig);
                yield return run.SetNotable(false);
                run.Check(Mathf.Abs(wearAgain - wearPlain) < 0.05f,
                    "Oath of Iron with a notable in radius: wear " + wearAgain.ToString("0.##")
                    + " (without the jewel's effect " + wearPlain.ToString("0.##") + ")");
                // The test chest is unequipped and removed, and Rows() clears every test row.
                run.p.UnequipItem(rig.chest, true);
                run.p.GetInventory().RemoveItem(rig.chest);
                Rows();

                // Each prefab is given fresh and logged with its identification flag removed. It
                // counts as a problem when it has no affix lines, no Kind, or a GlobalWeight other
                // than 10.
                foreach (string prefab in new[] { "PT_Jewel_WanderingHearth", "PT_Jewel_FlameWithoutABurial",
                             "PT_Jewel_WintersDebt", "PT_Jewel_EmptyThrone", "PT_Jewel_OathOfIron" })
                {
                    ItemDrop.ItemData it = Give(run.p, prefab);
                    if (it == null) continue;
                    if (Identify.Unidentified(it)) it.m_customData.Remove("pt.unid");
                    Jewels.Kind kind = Jewels.Find(prefab);
                    Line("  " + prefab + ": name '" + Localization.instance.Localize(it.m_shared.m_name)
                        + "', rarity " + Rarity.Of(it) + ", radius " + Jewels.RadiusOf(Jewels.Gem.Of(it)).ToString("0")
                        + ", lines '" + string.Join(" | ", LootAffixes.Of(it).Select(r => r.ToString()).ToArray()) + "'");
                    run.bad += LootAffixes.Of(it).Count <= 0 || kind == null || kind.GlobalWeight != 10f ? 1 : 0;
                    run.p.GetInventory().RemoveItem(it);
                }

                // A Winter's Debt item is given and the inventory shown, so its tooltip can be
                // captured.
                ItemDrop.ItemData tipItem = Give(run.p, "PT_Jewel_WintersDebt");
                if (tipItem != null && Identify.Unidentified(tipItem)) tipItem.m_customData.Remove("pt.unid");
                InventoryGui.instance?.Show(null, 1);
                yield return W(1f);
                InventoryGrid grid = InventoryGui.instance != null ? InventoryGui.instance.m_playerGrid : null;
                // SgFreezeTip is patched onto UITooltip.LateUpdate while sgFreeze is set. A failed
                // patch is logged and the capture still runs.
                Harmony harmony = new Harmony("pov.selftest.radiusjewels");
                try
                {
                    harmony.Patch(AccessTools.Method(typeof(UITooltip), "LateUpdate"),
                        new HarmonyMethod(typeof(SelfTest), "SgFreezeTip"));
                    sgFreeze = true;
                }
                catch (Exception e)
                {
                    Line("  ! patch: " + e.Message);
                }
                try
                {
                    yield return SgShow(grid, tipItem);
                    yield return Shot("radius-tip", 0.5f);
                }
                finally
                {
                    sgFreeze = false;
                    UITooltip.HideTooltip();
                    harmony.UnpatchSelf();
                }
                InventoryGui.instance?.Hide();
                yield return W(0.4f);
                if (tipItem != null) run.p.GetInventory().RemoveItem(tipItem);
                done = true;
            }
            finally
            {
                if (!done) ErrStop();
                // Restores everything in the same way whether the checks finish or throw. The try
                // is reached only once a socket was found, so run.socket and run.notable are set
                // here.
                Rows();
                Plugin.ShieldEnabled.Value = shield;
                if (StarterStaves.VanillaSummonsSetting != null) StarterStaves.VanillaSummonsSetting.Value = guards;
                foreach (Character made in Mine(run.p)) made.GetComponent<MinionLife>()?.Dismiss();
                if (Jewels.GemIn(run.p, run.socket) != null) Jewels.TakeOut(run.p, run.socket);
                foreach (string id in allocated) run.pr.Allocated.Remove(id);
                // The test notable is removed separately, in case a SetNotable(true) left it
                // allocated.
                run.pr.Allocated.Remove(run.notable.Id);
                run.pr.AfterChange();
                // ToArray copies the matching items first, so the removals do not change the
                // collection being enumerated.
                foreach (ItemDrop.ItemData item in run.p.GetInventory().GetAllItems()
                         .Where(i => i?.m_dropPrefab != null
                         && i.m_dropPrefab.name.StartsWith("PT_Jewel_")).ToArray())
                    run.p.GetInventory().RemoveItem(item);
                run.p.SetHealth(run.p.GetMaxHealth());
                WintersDebt.Reset();
                Gone(run.made);
            }
            // Reports OK only when no failure was counted.
            Line(run.bad == 0 ? "  radiusjewels: OK" : "  radiusjewels: " + run.bad + " problem(s)");
            Line("  errors: " + ErrStop());
        }
    }
}
