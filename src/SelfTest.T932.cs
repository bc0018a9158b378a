/*
 * Runs one long coroutine of passive checks against spawned boars and a troll, and prints each
 * result with Line next to the value it should have. Most checks follow the same order. A Rows
 * call lists the passive under test as a Mod and its neighbours through Off, the coroutine waits,
 * and creatures are moved back into place. dHits and dArea are emptied, a real swing is awaited,
 * and only then are the recorded hits read. Other checks shape a hand-built HitData through
 * AttackOps.Shape and read it at once. The state shared between steps is dHits, dArea, tagLog,
 * ChargedAttacks.Last and Ready, NewResources.Fortification and Progress.Current.Stats, which is
 * read again after each Rows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Alternate-attack, area-shape, stagger, club, reflect, attribute and sceptre passives, each
        // measured on a live swing or a shaped hit and printed next to the value it should have.
        [UsedImplicitly]
        private static IEnumerator T932(Player p)
        {
            Clear(p);
            // The argumentless Rows call here is matched by the one after the sceptre check, so
            // the block begins and ends with the same empty list.
            Rows();
            yield return W(ArenaBumpsMax);
            var sword = Give(p, "SwordIron");
            if (sword != null) p.EquipItem(sword, true);
            yield return W(0.5f);
            var fw = Fw(p);
            var rt = Rt(p);
            var origin = p.transform.position;
            // The boar is spawned 1.6 ahead, and every swing in the first checks puts it back at
            // that same point because hits push it away.
            var boar = Mob(p, "Boar", origin + fw * 1.6f);
            var boars = new List<Character> { boar };
            // Tough and Hold take a list, so the same helpers serve this boar, the area trio, the
            // troll and the later single targets.
            Tough(boars);
            yield return W(1f);
            Hold(boars);

            // Collects one entry per pass; the pass without the passive runs first so the with
            // values can be compared against it as ratios.
            var stress = new List<string>();
            foreach (var with in new[] { false, true })
            {
                Rows(with ? new Mod(Stat.MasteryAlternative1, 1f, false) : Off(Stat.MasteryAlternative1),
                    Off(Stat.MasteryAlternative2), Off(Stat.MasteryCharged1));
                yield return W(ArenaBumpsMax);
                // dHits is emptied before each swing and filtered to the boar afterwards, so hits
                // from the previous swing or on other creatures never count.
                dHits.Clear();
                PutAt(boar, origin + fw * 1.6f);
                yield return Go(p, boar, false, 4f, true);
                var primaryAt = Started();
                yield return Done(p, 4f);
                // Every hit on the boar is kept, so each swing prints as a slash-separated list of
                // stagger multipliers.
                var primary = dHits.Where(x => x.C == boar).ToList();
                dHits.Clear();
                PutAt(boar, origin + fw * 1.6f);
                yield return Go(p, boar, true, 4f, true);
                var alternateAt = Started();
                // The current attack is captured right after the swing starts, while it is still
                // set, for the diagnostic text below.
                var alternateAttack = p.m_currentAttack;
                yield return Done(p, 4f);
                var alternate = dHits.Where(x => x.C == boar).ToList();
                // Stays empty when the alternate landed; otherwise it lists the attack's
                // animation, type and range, the hit count on anything, and the boar's distance,
                // or "gone" once the boar no longer exists.
                var why = alternate.Count > 0 ? "" : " ["
                    + (alternateAttack != null ? alternateAttack.m_attackAnimation + " " + alternateAttack.m_attackType + " range " + F(alternateAttack.m_attackRange, "0.0") : "no attack")
                    + ", hits on anything " + dHits.Count
                    + ", boar " + (boar != null ? F(Vector3.Distance(boar.transform.position, p.transform.position), "0.0") + " m" : "gone") + "]";
                stress.Add((with ? "with" : "without") + ": primary (started " + primaryAt + ") "
                    + string.Join("/", primary.Select(x => F(x.Stagger, "0.###")).ToArray())
                    + ", alternate (started " + alternateAt + ") "
                    + string.Join("/", alternate.Select(x => F(x.Stagger, "0.###")).ToArray()) + why);
            }
            // The expectation is printed as factors of the without values: if alt.stagger-carry
            // were 0.25, primary would read x0.75 and alternate x1.25.
            Line("  t932 Shift the Stress: " + string.Join("; ", stress) + " (expected with: primary x" + F(1f - Tunables.Of("alt.stagger-carry"))
                + ", the alternate x" + F(1f + Tunables.Of("alt.stagger-carry")) + " of the without values)");

            Rows(new Mod(Stat.MasteryAlternative2, 1f, false), Off(Stat.MasteryCharged1));
            // Waiting 0.2 s beyond charge.cooldown before GrantFrom keeps the grant clear of any
            // cooldown measured by that tunable.
            yield return new WaitForSeconds(Tunables.Of("charge.cooldown") + 0.2f);
            ChargedAttacks.GrantFrom(Trigger.Hit);
            // Last is blanked before each swing so the bracketed text logged afterwards belongs to
            // that swing alone; Ready is read after each swing to see whether the charge survived
            // it.
            ChargedAttacks.Last = "";
            PutAt(boar, origin + fw * 1.6f);
            yield return Go(p, boar, true, 4f, true);
            var leadAltAt = Started();
            yield return Done(p, 4f);
            var leadAltLast = ChargedAttacks.Last;
            var leadAltReady = ChargedAttacks.Ready;
            ChargedAttacks.Last = "";
            PutAt(boar, origin + fw * 1.6f);
            yield return Go(p, boar, false, 4f, true);
            var leadPrimaryAt = Started();
            yield return Done(p, 4f);
            var leadPrimaryLast = ChargedAttacks.Last;
            var leadPrimaryReady = ChargedAttacks.Ready;
            Line("  t932 The Alternative Leads: alternate (started " + leadAltAt + ") [" + leadAltLast + "], charge still ready " + leadAltReady
                + "; then primary (started " + leadPrimaryAt + ") [" + leadPrimaryLast + "], charge ready after " + leadPrimaryReady
                + " (expected the alternate is not eligible and keeps the charge, the primary spends it)");

            // Repeats the previous pair of swings in the opposite order, with MasteryCharged1 in
            // place of MasteryAlternative2 and an on-hit ChargeNextAttack event added, so each
            // mastery is first offered the attack it should refuse.
            Rows(Ev(Stat.ChargeNextAttack, 1f, Trigger.Hit), new Mod(Stat.MasteryCharged1, 1f, false), Off(Stat.MasteryAlternative2));
            yield return new WaitForSeconds(Tunables.Of("charge.cooldown") + 0.2f);
            ChargedAttacks.GrantFrom(Trigger.Hit);
            ChargedAttacks.Last = "";
            PutAt(boar, origin + fw * 1.6f);
            yield return Go(p, boar, false, 4f, true);
            var spendPrimaryAt = Started();
            yield return Done(p, 4f);
            var spendPrimaryLast = ChargedAttacks.Last;
            var spendPrimaryReady = ChargedAttacks.Ready;
            ChargedAttacks.Last = "";
            PutAt(boar, origin + fw * 1.6f);
            yield return Go(p, boar, true, 4f, true);
            var spendAltAt = Started();
            yield return Done(p, 4f);
            var spendAltLast = ChargedAttacks.Last;
            var spendAltReady = ChargedAttacks.Ready;
            Line("  t932 Choose the Spend: primary (started " + spendPrimaryAt + ") [" + spendPrimaryLast + "], charge still ready " + spendPrimaryReady
                + "; then alternate (started " + spendAltAt + ") [" + spendAltLast + "], charge ready after " + spendAltReady
                + " (expected the primary is not eligible and keeps the charge, the alternate spends it)");

            Rows(new Mod(Stat.MasteryMelee2, 1f, false), Chip(Stat.DamagePct, 1f, Subject.Melee), Off(Stat.MasteryAlternative1),
                Off(Stat.MasteryArmourattacks1), Off(Stat.MasteryFort1));
            yield return W(ArenaBumpsMax);
            // Stats are read only after the wait so they reflect the rows just set.
            var stats = Progress.Current.Stats;
            var profile = WeaponAffixes.For(sword, false, false, null);
            // A synthetic hit of 100 slash and 10 push is shaped outside any swing and read
            // straight after Shape, independent of the two real swings below.
            var direct = new HitData();
            direct.m_damage.m_slash = 100f;
            direct.m_pushForce = 10f;
            direct.SetAttacker(p);
            AttackOps.Shape(direct, stats, profile, false, 1f);
            // The real swings run with MasteryMelee2 first and then without it, both keeping the
            // melee DamagePct chip, so the difference comes from the mastery alone; a missing hit
            // prints "-".
            dHits.Clear();
            PutAt(boar, origin + fw * 1.6f);
            yield return Go(p, boar, false, 4f, true);
            var spaceWithAt = Started();
            yield return Done(p, 4f);
            var spaceWith = dHits.FirstOrDefault(x => x.C == boar);
            Rows(Off(Stat.MasteryMelee2), Chip(Stat.DamagePct, 1f, Subject.Melee), Off(Stat.MasteryAlternative1));
            yield return W(ArenaBumpsMax);
            dHits.Clear();
            PutAt(boar, origin + fw * 1.6f);
            yield return Go(p, boar, false, 4f, true);
            var spaceWithoutAt = Started();
            yield return Done(p, 4f);
            var spaceWithout = dHits.FirstOrDefault(x => x.C == boar);
            Line("  t932 Press the Space: direct 100 slash with +100% increased -> slash " + F(direct.m_damage.m_slash, "0.#")
                + ", push 10 -> " + F(direct.m_pushForce, "0.#") + "; real swing (started " + spaceWithoutAt + " / " + spaceWithAt + ") damage/push "
                + (spaceWithout != null ? F(spaceWithout.D.GetTotalDamage(), "0.#") + "/" + F(spaceWithout.Push, "0.#") : "-") + " without -> "
                + (spaceWith != null ? F(spaceWith.D.GetTotalDamage(), "0.#") + "/" + F(spaceWith.Push, "0.#") : "-")
                + " with (expected direct 85 slash, push 25: 30% of the extra 50 becomes knockback)");

            Clear(p);
            var chest = Give(p, "ArmorIronChest");
            if (chest != null) p.EquipItem(chest, true);
            var club = Give(p, "Club");
            if (club != null) p.EquipItem(club, true);
            // The armour-sourced DamagePct row applies to blunt only and uses LumClipMax as its
            // value; the chest provides the body armour it scales from.
            Rows(new Mod(Stat.MasteryArmourattacks1, 1f, false),
                new Mod(Stat.DamagePct, LumClipMax, false) { Form = Form.Inc, From = AffixSource.Armour, Per = 1f, Overs = new[] { Subject.Blunt } },
                Off(Stat.MasteryMelee2), Off(Stat.MasteryAlternative1), Off(Stat.MasteryFort1));
            yield return W(0.5f);
            var armourStats = Progress.Current.Stats;
            // fromArmour is a fraction, where 1 means 100%, of increased damage that the stats
            // attribute to armour for blunt attacks; the same value is passed into Shape.
            var fromArmour = armourStats.FromSource(Stat.DamagePct, AffixSource.Armour, Subjects.Of(Subject.Attack, Subject.Blunt));
            var butt = new HitData();
            butt.m_damage.m_blunt = 100f;
            butt.SetAttacker(p);
            AttackOps.Shape(butt, armourStats, WeaponAffixes.For(club, false, false, null), false, fromArmour);
            // The increase becomes its share of the final hit, f/(1+f), clamped to 0..1 and then
            // scaled by butt.push-share. With fromArmour 1 the share is 0.5, so 50 x push-share
            // blunt moves into push; with fromArmour 0 nothing moves.
            var moved = 100f * Mathf.Clamp01(fromArmour / (1f + fromArmour)) * Tunables.Of("butt.push-share");
            Line("  t932 Broad Butt: armour " + F(p.GetBodyArmor(), "0") + ", increased from armour " + F(fromArmour * 100f, "0")
                + "%; 100 blunt -> " + F(butt.m_damage.m_blunt, "0.#") + ", push +" + F(butt.m_pushForce, "0.#")
                + " (expected blunt " + F(100f - moved, "0.#") + ", push +" + F(moved * Tunables.Of("melee.push-per-damage"), "0.#") + ")");

            Rows(new Mod(Stat.MasteryFort1, 1f, false), Ev(Stat.Restore, 5f, Trigger.Kill, Subject.OfFortification),
                Off(Stat.MasteryMelee2), Off(Stat.MasteryAlternative1), Off(Stat.MasteryArmourattacks1));
            yield return W(0.4f);
            // Fortification is raised by 20 first so the alternate hit has something to spend;
            // fortBefore is taken after that addition.
            NewResources.AddFortification(20f);
            var fortBefore = NewResources.Fortification;
            var weapon = p.GetCurrentWeapon();
            var alternateHit = new HitData();
            alternateHit.m_damage.m_blunt = 50f;
            alternateHit.SetAttacker(p);
            AttackOps.Shape(alternateHit, Progress.Current.Stats, WeaponAffixes.For(weapon, false, false, null), true, 0f);
            var primaryHit = new HitData();
            primaryHit.m_damage.m_blunt = 50f;
            primaryHit.SetAttacker(p);
            // Read between the two Shape calls, so only the alternate hit's spending is measured;
            // the primary hit is shaped afterwards and its push alone is logged.
            var fortAfter = NewResources.Fortification;
            AttackOps.Shape(primaryHit, Progress.Current.Stats, WeaponAffixes.For(weapon, false, false, null), false, 0f);
            Line("  t932 Recoil Bulwark: fortification limit " + F(NewResources.FortMax, "0") + AgComma + F(fortBefore, "0.#") + " -> " + F(fortAfter, "0.#")
                + " after an alternate hit, its push +" + F(alternateHit.m_pushForce, "0.#") + "; a primary hit push +" + F(primaryHit.m_pushForce, "0.#")
                + " (expected alternate spends " + F(Tunables.Of("fort.push-share") * 100f, "0") + "% = " + F(fortBefore * Tunables.Of("fort.push-share"), "0.#")
                + ", push +" + F(fortBefore * Tunables.Of("fort.push-share") * Tunables.Of("fort.push-per-point"), "0.#") + "; primary 0)");
            Gone(boars);

            Clear(p);
            var sledge = Give(p, "SledgeIron");
            if (sledge != null) p.EquipItem(sledge, true);
            yield return W(0.5f);
            // The prefab's ray width plus its per-character extra serves as the circle radius, and
            // its attack range as the fallback centre distance.
            var sledgeAttack = (sledge ?? p.GetCurrentWeapon()).m_shared.m_attack;
            var radius = sledgeAttack.m_attackRayWidth + sledgeAttack.m_attackRayWidthCharExtra;
            var range = sledgeAttack.m_attackRange;
            Rows(Off(Stat.MasteryArea1), Off(Stat.MasteryArea2));
            yield return W(ArenaBumpsMax);
            Move(p, origin);
            p.transform.rotation = Quaternion.LookRotation(fw);
            p.SetLookDir(fw, 0f);
            yield return W(0.2f);
            // Calibration swing with no target and dArea cleared first. If the swing reports its
            // area, the centre comes from dArea.Ahead and Side; otherwise it is range straight
            // ahead with no sideways offset.
            dArea = null;
            yield return Go(p, null, false, 4f, true);
            yield return Done(p, 4f);
            var ahead = dArea != null ? dArea.Ahead : range;
            var aside = dArea != null ? dArea.Side : 0f;
            var centre = origin + fw * ahead + rt * aside;
            // Three probes. One sits 0.75 radius right of the centre and one 0.75 radius forward
            // of it. The third lies on the facing line at 2 x radius x LumShare from origin. With
            // radius 2 the side and front boars sit 1.5 m from the centre.
            var sideAt = Ground(centre + rt * (radius * 0.75f));
            var farAt = Ground(origin + fw * (2f * radius * LumShare));
            var frontAt = Ground(centre + fw * (0.75f * radius));
            var sideBoar = Mob(p, "Boar", sideAt);
            var farBoar = Mob(p, "Boar", farAt);
            var frontBoar = Mob(p, "Boar", frontAt);
            var trio = new List<Character> { sideBoar, farBoar, frontBoar };
            Tough(trio);
            yield return W(1f);
            Hold(trio);
            var shapes = new List<string>();
            foreach (var shape in new[] { "circle", "Corridor", "Twin Edges" })
            {
                // Shapes are selected only by which of MasteryArea1 and MasteryArea2 is on;
                // "circle" has both off.
                Rows(shape == "Corridor" ? new Mod(Stat.MasteryArea1, 1f, false) : Off(Stat.MasteryArea1),
                    shape == "Twin Edges" ? new Mod(Stat.MasteryArea2, 1f, false) : Off(Stat.MasteryArea2));
                yield return W(ArenaBumpsMax);
                // Player, facing and all three boars are reset every pass because the previous
                // swing can move them.
                Move(p, origin);
                p.transform.rotation = Quaternion.LookRotation(fw);
                p.SetLookDir(fw, 0f);
                PutAt(sideBoar, sideAt);
                PutAt(farBoar, farAt);
                PutAt(frontBoar, frontAt);
                // Pushes the direct transform moves into the physics scene so the swing's overlap
                // tests see the boars at their new spots.
                Physics.SyncTransforms();
                yield return W(0.2f);
                dHits.Clear();
                dArea = null;
                yield return Go(p, null, false, 4f, true);
                var started = Started();
                yield return Done(p, 4f);
                // The radius and range printed for each shape come from the area the swing
                // reported, and are left out when dArea stayed null.
                shapes.Add(shape + " (started " + started
                    + (dArea != null ? ", radius " + F(dArea.Width + dArea.Extra, "0.0") + ", range " + F(dArea.Range, "0.0") : "")
                    + "): side " + DHitMark(sideBoar) + ", far " + DHitMark(farBoar) + ", centre-forward " + DHitMark(frontBoar));
            }
            Line("  t932 Corridor / Twin Edges: prefab radius " + F(radius, "0.0") + ", range " + F(range, "0.0") + ", circle centre " + F(ahead, "0.0")
                + " m ahead, " + F(aside, "0.0") + " m right; " + string.Join("; ", shapes)
                + " (expected circle: side hit, far not, centre-forward hit; Corridor (90° cone, 2x radius): side not, far hit; Twin Edges (two circles r/√2 left and right): side hit, centre-forward not, far not)");
            Gone(trio);

            Clear(p);
            sword = Give(p, "SwordIron");
            if (sword != null) p.EquipItem(sword, true);
            Move(p, origin);
            p.transform.rotation = Quaternion.LookRotation(fw);
            p.SetLookDir(fw, 0f);
            yield return W(0.4f);
            var trollAt = Ground(origin + fw * 2.4f);
            var troll = Mob(p, "Troll", trollAt);
            var trolls = new List<Character> { troll };
            // ArenaFlat is waited out between spawning and Tough and Hold, where the boars only
            // waited 1 s.
            yield return W(ArenaFlat);
            Tough(trolls);
            Hold(trolls);
            // primed is a fraction of the stagger threshold. Prime(primed + 0.1) sets the gauge
            // 0.1 of the threshold above it, for example 0.6 if primed were 0.5, and Prime(0)
            // empties it.
            var primed = Tunables.Of("stagger.primed");
            Rows(new Mod(Stat.MasteryStagger1, 1f, false), Off(Stat.MasteryStagger2), Off(Stat.MasteryClubs2), Off(Stat.MasteryAlternative1));
            yield return W(ArenaBumpsMax);
            Prime(0f);
            PutAt(troll, trollAt);
            dHits.Clear();
            yield return Go(p, troll, false, 4f, true);
            var unprimedAt = Started();
            yield return Done(p, 4f);
            // The primed-to-unprimed damage ratio is printed only when the unprimed value is above
            // zero, otherwise "-".
            var unprimedTook = Took(troll);
            yield return W(0.5f);
            Prime(primed + 0.1f);
            PutAt(troll, trollAt);
            dHits.Clear();
            yield return Go(p, troll, false, 4f, true);
            var primedAt = Started();
            var heavyWithout = new List<float>();
            // Stands in for Done: it times how long the troll staggers and then waits for the
            // swing to end.
            yield return StaggerLength(heavyWithout);
            var primedTook = Took(troll);
            var crush = dHits.FirstOrDefault(x => x.C == troll);
            Line("  t932 Crushing Blow: troll " + F(troll != null ? Vector3.Distance(troll.transform.position, p.transform.position) : -1f, "0.0")
                + " m away; unprimed hit (started " + unprimedAt + ") " + F(unprimedTook, "0.#") + ", primed hit (started " + primedAt + ") " + F(primedTook, "0.#")
                + " (ratio " + (unprimedTook > 0f ? F(primedTook / unprimedTook) : "-") + "), stagger multiplier " + (crush != null ? F(crush.Stagger, "0.#") : "-")
                + ", heavy stagger lasted " + F(heavyWithout[0]) + " s (expected ratio ~" + F(Tunables.Of("crush.damage"))
                + " give or take the swing's random spread, stagger multiplier >= 100, the troll staggers)");
            yield return W(1f);

            // An unprimed swing with both stagger masteries on runs before the timed primed one;
            // only the second is measured, against heavyWithout from the previous check.
            Rows(new Mod(Stat.MasteryStagger1, 1f, false), new Mod(Stat.MasteryStagger2, 1f, false), Off(Stat.MasteryClubs2), Off(Stat.MasteryAlternative1));
            yield return W(ArenaBumpsMax);
            Prime(0f);
            PutAt(troll, trollAt);
            yield return Go(p, troll, false, 4f, true);
            yield return Done(p, 4f);
            Prime(primed + 0.1f);
            PutAt(troll, trollAt);
            dHits.Clear();
            yield return Go(p, troll, false, 4f, true);
            var controlAt = Started();
            var heavyWith = new List<float>();
            yield return StaggerLength(heavyWith);
            yield return W(ArenaBumpsMax);
            // Stagger damage over the threshold, with the threshold floored at 1 so a zero
            // threshold cannot divide by zero; a missing troll gives -1.
            var gauge = troll != null ? troll.m_staggerDamage / Mathf.Max(1f, troll.GetStaggerTreshold()) : -1f;
            Line("  t932 Precise Control: heavy stagger " + F(heavyWithout[0]) + " s without -> " + F(heavyWith[0]) + " s with (started " + controlAt
                + "), gauge after it " + F(gauge * 100f, "0") + "% of the threshold (expected about 1/" + F(Tunables.Of("control.speed"))
                + " of the length, gauge >= " + F(Tunables.Of("control.linger") * 100f, "0") + "%)");
            yield return W(1f);

            Clear(p);
            var clubAgain = Give(p, "Club");
            if (clubAgain != null) p.EquipItem(clubAgain, true);
            yield return W(0.4f);
            var clubs = new List<string>();
            foreach (var with in new[] { false, true })
            {
                // Every other stagger, alternate, melee and armour mastery is listed through Off,
                // so only MasteryClubs2 differs between the passes.
                Rows(with ? new Mod(Stat.MasteryClubs2, 1f, false) : Off(Stat.MasteryClubs2), Off(Stat.MasteryStagger1), Off(Stat.MasteryStagger2),
                    Off(Stat.MasteryAlternative1), Off(Stat.MasteryMelee2), Off(Stat.MasteryArmourattacks1));
                yield return W(ArenaBumpsMax);
                // Waits up to 4 s for any stagger from the previous swing to end, then primes the
                // gauge, so both passes strike a primed troll that is not already staggering.
                var since = Time.time;
                while (troll != null && troll.IsStaggering() && Time.time - since < 4f)
                    yield return null;
                Prime(primed + 0.1f);
                PutAt(troll, origin + fw * 2.2f);
                dHits.Clear();
                yield return Go(p, troll, false, 4f, true);
                var started = Started();
                yield return Done(p, 4f);
                var hit = dHits.FirstOrDefault(x => x.C == troll);
                // Bit 4 of the hit's Flags is printed as the club flag; with no hit on the troll
                // the values print "-" and false.
                clubs.Add((with ? "with" : "without") + " (started " + started + "): push " + (hit != null ? F(hit.Push, "0.#") : "-")
                    + ", stagger multiplier " + (hit != null ? F(hit.Stagger, "0.###") : "-")
                    + ", club flag " + (hit != null && (hit.Flags & 4) != 0));
            }
            Line("  t932 Precise Club: " + string.Join("; ", clubs) + " (expected with: push x" + F(1f - Tunables.Of("club.trade"))
                + ", stagger multiplier x(1 + traded push x " + F(Tunables.Of("club.stagger-per-push"), "0.###") + "))");
            Gone(trolls);

            Clear(p);
            var shield = Give(p, "ShieldBronzeBuckler");
            sword = Give(p, "SwordIron");
            yield return Wield(p, sword, 4f);
            yield return Wield(p, shield, 4f);
            yield return W(0.5f);
            var foe = Mob(p, "Boar", origin + fw * 1.8f);
            var foes = new List<Character> { foe };
            Tough(foes);
            yield return W(1f);
            Hold(foes);
            var mirror = new List<string>();
            foreach (var with in new[] { false, true })
            {
                // ReflectPct stays at 1 in both passes, so only MasteryReflect1 changes between
                // them.
                Rows(new Mod(Stat.ReflectPct, 1f, false), with ? new Mod(Stat.MasteryReflect1, 1f, false) : Off(Stat.MasteryReflect1));
                yield return W(0.4f);
                Move(p, origin);
                PutAt(foe, origin + fw * 1.8f);
                Look(p, foe.transform.position);
                yield return W(0.2f);
                var since = Time.realtimeSinceStartup;
                // Waits up to 4 s of real time while Busy reports anything; whatever it still
                // returns afterwards is logged with the result.
                while (Busy(p).Length > 0 && Time.realtimeSinceStartup - since < 4f)
                    yield return null;
                dHits.Clear();
                p.AddStamina(999f);
                // The blow is built by hand rather than taken from the boar's own attack, so its
                // 20 slash plus 10 fire, attacker and blockability are fixed, and it is marked not
                // dodgeable.
                var blow = new HitData
                {
                    m_point = p.GetCenterPoint(),
                    m_dir = -Fw(p),
                    m_hitType = HitData.HitType.EnemyHit,
                    m_blockable = true,
                    m_dodgeable = false
                };
                blow.m_damage.m_slash = 20f;
                blow.m_damage.m_fire = 10f;
                blow.SetAttacker(foe);
                // Blocking is forced on with a block timer of 1 only around Damage and switched
                // off straight after; IsBlocking is read under that forced state and logged, so a
                // failed block shows in the line.
                p.m_blocking = true;
                p.m_blockTimer = 1f;
                var blocking = p.IsBlocking();
                var busy = Busy(p);
                p.Damage(blow);
                p.m_blocking = false;
                yield return W(0.4f);
                // The reflection is found as a hit recorded against the boar within 0.4 s of the
                // blow; bit 8 of its Flags is logged as the reflected flag.
                var back = dHits.FirstOrDefault(x => x.C == foe);
                mirror.Add((with ? "with" : "without") + " (blocking " + blocking + (busy.Length > 0 ? AgComma + busy : "") + "): reflected "
                    + (back == null ? "nothing"
                        : "blunt " + F(back.D.m_blunt, "0.#") + " slash " + F(back.D.m_slash, "0.#") + " fire " + F(back.D.m_fire, "0.#")
                          + ", reflected flag " + ((back.Flags & 8) != 0)));
            }
            Line("  t932 Clean Mirror: blocked 20 slash + 10 fire; " + string.Join("; ", mirror)
                + " (expected without: all of it as blunt; with: slash and fire in the hit's own proportions, flagged reflected, no crit)");
            Gone(foes);

            var attrs = new List<string>();
            foreach (var name in new[] { "Bow", "Battleaxe", "SwordIron" })
            {
                Clear(p);
                var item = Give(p, name);
                // Items that cannot be given are skipped, so the line lists only weapons that were
                // equipped.
                if (item == null) continue;
                p.EquipItem(item, true);
                yield return W(ArenaBumpsMax);
                var skill = item.m_shared.m_skillType;
                // Strength 50 is present for both reads; only MasteryAttrs1 changes, and
                // AttrPoints is read for the weapon's own skill type after each wait.
                Rows(new Mod(Stat.AttrStrength, 50f, false), Off(Stat.MasteryAttrs1));
                yield return W(ArenaBumpsMax);
                var before = StatText.AttrPoints(skill, Progress.Current.Stats, null);
                Rows(new Mod(Stat.AttrStrength, 50f, false), new Mod(Stat.MasteryAttrs1, 1f, false));
                yield return W(ArenaBumpsMax);
                var after = StatText.AttrPoints(skill, Progress.Current.Stats, null);
                attrs.Add(name + " (" + skill + ") " + F(before, "0.#") + " -> " + F(after, "0.#"));
            }
            Line("  t932 Shifted Requirements: weapon attribute points " + string.Join("; ", attrs)
                + " (Strength read x" + F(Tunables.Of("attrs.might-weapon"), "0.##") + " where the weapon answers to it)");

            Clear(p);
            Rows(new Mod(Stat.MaxEitrFlat, 100f, false));
            var sceptre = Give(p, "PT_SceptrePious");
            if (sceptre != null) p.EquipItem(sceptre, true);
            yield return W(0.5f);
            p.AddEitr(999f);
            var tgt = Mob(p, "Boar", origin + fw * 1.6f);
            var tgts = new List<Character> { tgt };
            Tough(tgts);
            yield return W(1f);
            Hold(tgts);
            // With no sceptre the profile falls back to default(WeaponProfile), so kind, combat
            // and groups print their default values.
            var sceptreProfile = sceptre == null ? default(WeaponProfile) : WeaponAffixes.For(sceptre, false, false, null);
            // tagLog is emptied before the swing so nothing logged by earlier checks carries into
            // this one.
            tagLog.Clear();
            dHits.Clear();
            yield return Go(p, tgt, false, 4f, true);
            var sceptreAt = Started();
            // The attack is read only when dGo is set; otherwise the type prints as AgNone.
            var current = dGo ? p.m_currentAttack : null;
            var attackType = current != null ? current.m_attackType.ToString() : AgNone;
            yield return Done(p, 4f);
            var sceptreHit = dHits.FirstOrDefault(x => x.C == tgt);
            // Bit 1 of the hit's Flags is logged as the primary flag.
            Line("  t932 Sceptre is a melee attack: kind " + sceptreProfile.Kind + ", combat " + sceptreProfile.Combat + ", groups " + sceptreProfile.Groups
                + ", attack type " + attackType + " (started " + sceptreAt + "), primary flag " + (sceptreHit != null && (sceptreHit.Flags & 1) != 0)
                + ", hit tags " + Tags()
                + " (expected combat Melee, a melee attack type, the blow tagged as a melee attack; Smite adds Strike/Area)");
            Gone(tgts);
            Rows();

            // Prime and StaggerLength capture troll and p from the method, so they act on whatever
            // troll holds when called; Prime leaves a missing troll untouched.
            void Prime(float share)
            {
                if (troll != null) troll.m_staggerDamage = share * troll.GetStaggerTreshold();
            }

            IEnumerator StaggerLength(List<float> into)
            {
                // from stays -1 until the first frame the troll is seen staggering; the loop ends
                // on the first frame without stagger after that, or after 8 s in all.
                var from = -1f;
                var since = Time.time;
                while (Time.time - since < 8f)
                {
                    if (troll != null && troll.IsStaggering())
                    {
                        if (from < 0f) from = Time.time;
                    }
                    else if (from >= 0f) break;
                    yield return null;
                }
                // Exactly one value is always added, 0 when no stagger was seen, so
                // heavyWithout[0] and heavyWith[0] can be read. A stagger seen at 1.2 s and ending
                // at 3.0 s adds 1.8.
                into.Add(from >= 0f ? Time.time - from : 0f);
                // The swing's end is awaited here, so the caller needs no separate Done after
                // StaggerLength.
                yield return Done(p, 4f);
            }
        }
    }
}
