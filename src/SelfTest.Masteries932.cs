/*
 * Runs one long scripted coroutine of in-game trials for a set of masteries and writes one log
 * line per trial, comparing what was measured with expectations built from Tunables values. Each
 * trial follows the same pattern: call Rows with the mastery's Mod or Off entries, wait, clear
 * dHits, place the target with PutAt, start a swing with Go, read Started at once, wait with Done,
 * then keep only the dHits entries whose Victim is the trial's target. Some trials skip the swing
 * and shape a hand-built HitData with AttackOps.Shape. Shared state carries between trials: dHits,
 * dArea, tagLog, ChargedAttacks.Last and Ready, and the plainStagger list, which the later Precise
 * Control line reads.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // The t932 masteries: charge eligibility, stagger carry, push trades,
        // area shapes, stagger control, reflection and attribute requirements.
        private static IEnumerator Masteries932 (Player p)
        {
            // Starts from a cleared player and an empty Rows call; the same empty call closes the
            // routine, so the test begins and ends with that row state.
            Clear(p);
            Rows();
            yield return W(0.3f);
            ItemDrop.ItemData sword = Give(p, "SwordIron");
            // Give can return null; the sword is equipped only when it exists, and every later
            // WeaponAffixes.For call receives whatever came back.
            if (sword != null) p.EquipItem(sword, true);
            yield return W(0.5f);
            Vector3 fw = Fw(p);
            Vector3 rt = Rt(p);
            Vector3 home = p.transform.position;
            // The boar stands 1.6 m ahead. Each trial puts it back at this spot with PutAt, so
            // every swing starts from the same distance.
            Character boar = Mob(p, "Boar", home + fw * 1.6f);
            List<Character> boars = new List<Character> { boar };
            Tough(boars);
            yield return W(1f);
            Hold(boars);

            List<string> stress = new List<string>();
            // The off pass runs first, so the logged "without" values are the baseline the
            // expectations scale: with a carry of 0.25, for example, the line expects the primary
            // at x0.75 and the alternate at x1.25 of those values.
            foreach (bool on in new[] { false, true })
            {
                // Only MasteryAlternative1 changes between the passes. Alternative2 and Charged1
                // are explicitly Off so they cannot alter the stagger figures.
                Rows(on ? new Mod(Stat.MasteryAlternative1, 1f, false) : Off(Stat.MasteryAlternative1), Off(Stat.MasteryAlternative2), Off(Stat.MasteryCharged1));
                yield return W(0.3f);
                dHits.Clear();
                PutAt(boar, home + fw * 1.6f);
                yield return Go(p, boar, false, 4f, true);
                // Started is read right after Go returns and before Done, so it reports the state
                // of the swing just begun.
                string primaryStart = Started();
                yield return Done(p, 4f);
                List<DHit> primary = dHits.Where(x => x.Victim == boar).ToList();
                dHits.Clear();
                PutAt(boar, home + fw * 1.6f);
                yield return Go(p, boar, true, 4f, true);
                string altStart = Started();
                // The current attack is captured while the alternate swing is running, so the miss
                // note below can describe the swing that produced no hit.
                Attack swing = p.m_currentAttack;
                yield return Done(p, 4f);
                List<DHit> alternate = dHits.Where(x => x.Victim == boar).ToList();
                // The bracketed note is built only when the alternate landed nothing on the boar.
                // It adds the attack's animation, type and range, the count of hits on any victim,
                // and the boar's distance, or "gone" if the boar is null.
                string miss = alternate.Count <= 0
                    ? " [" + (swing != null ? swing.m_attackAnimation + " " + swing.m_attackType + " range " + F(swing.m_attackRange, "0.0") : "no attack")
                      + ", hits on anything " + dHits.Count
                      + ", boar " + (boar != null ? F(Vector3.Distance(boar.transform.position, p.transform.position), "0.0") + " m" : "gone") + "]"
                    : "";
                stress.Add((on ? "with" : "without") + ": primary (started " + primaryStart + ") " + string.Join("/", primary.Select(x => F(x.Stagger, "0.###")).ToArray())
                    + ", alternate (started " + altStart + ") " + string.Join("/", alternate.Select(x => F(x.Stagger, "0.###")).ToArray()) + miss);
            }
            Line("  t932 Shift the Stress: " + string.Join("; ", stress) + " (expected with: primary x" + F(1f - Tunables.Of("alt.stagger-carry")) + ", the alternate x" + F(1f + Tunables.Of("alt.stagger-carry")) + " of the without values)");

            Rows(new Mod(Stat.MasteryAlternative2, 1f, false), Off(Stat.MasteryCharged1));
            // Waits out charge.cooldown plus 0.2 s before granting a charge through Trigger.Hit,
            // so the grant is not blocked by a cooldown left over from earlier swings.
            yield return new WaitForSeconds(Tunables.Of("charge.cooldown") + 0.2f);
            ChargedAttacks.GrantFrom(Trigger.Hit);
            // Last is reset before each swing so the value read afterwards comes only from that
            // swing. Ready is read after each swing to show whether the charge was kept or spent.
            ChargedAttacks.Last = "";
            PutAt(boar, home + fw * 1.6f);
            // The alternate swings first and the primary second. The log expects the alternate to
            // leave the charge in place so the primary can spend it.
            yield return Go(p, boar, true, 4f, true);
            string leadAltStart = Started();
            yield return Done(p, 4f);
            string leadAltLast = ChargedAttacks.Last;
            bool leadAltReady = ChargedAttacks.Ready;
            ChargedAttacks.Last = "";
            PutAt(boar, home + fw * 1.6f);
            yield return Go(p, boar, false, 4f, true);
            string leadPrimaryStart = Started();
            yield return Done(p, 4f);
            string leadPrimaryLast = ChargedAttacks.Last;
            bool leadPrimaryReady = ChargedAttacks.Ready;
            Line("  t932 The Alternative Leads: alternate (started " + leadAltStart + ") [" + leadAltLast + "], charge still ready " + leadAltReady + "; then primary (started " + leadPrimaryStart + ") [" + leadPrimaryLast + "], charge ready after " + leadPrimaryReady + " (expected the alternate is not eligible and keeps the charge, the primary spends it)");

            // This trial mirrors the one above with MasteryCharged1 on and a ChargeNextAttack
            // event on hit. The order is reversed: primary first, then alternate, with the
            // opposite expectation.
            Rows(Ev(Stat.ChargeNextAttack, 1f, Trigger.Hit), new Mod(Stat.MasteryCharged1, 1f, false), Off(Stat.MasteryAlternative2));
            yield return new WaitForSeconds(Tunables.Of("charge.cooldown") + 0.2f);
            ChargedAttacks.GrantFrom(Trigger.Hit);
            ChargedAttacks.Last = "";
            PutAt(boar, home + fw * 1.6f);
            yield return Go(p, boar, false, 4f, true);
            string spendPrimaryStart = Started();
            yield return Done(p, 4f);
            string spendPrimaryLast = ChargedAttacks.Last;
            bool spendPrimaryReady = ChargedAttacks.Ready;
            ChargedAttacks.Last = "";
            PutAt(boar, home + fw * 1.6f);
            yield return Go(p, boar, true, 4f, true);
            string spendAltStart = Started();
            yield return Done(p, 4f);
            string spendAltLast = ChargedAttacks.Last;
            bool spendAltReady = ChargedAttacks.Ready;
            Line("  t932 Choose the Spend: primary (started " + spendPrimaryStart + ") [" + spendPrimaryLast + "], charge still ready " + spendPrimaryReady + "; then alternate (started " + spendAltStart + ") [" + spendAltLast + "], charge ready after " + spendAltReady + " (expected the primary is not eligible and keeps the charge, the alternate spends it)");

            Rows(new Mod(Stat.MasteryMelee2, 1f, false), Chip(Stat.DamagePct, 1f, Subject.Melee), Off(Stat.MasteryAlternative1), Off(Stat.MasteryArmourattacks1), Off(Stat.MasteryFort1));
            yield return W(0.3f);
            StatSet stats = Progress.Current.Stats;
            // The profile is built from the sword given at the start, which may be null. It feeds
            // only the hand-built shaping below.
            WeaponProfile profile = WeaponAffixes.For(sword, false, false, null);
            HitData direct = new HitData();
            direct.m_damage.m_slash = 100f;
            direct.m_pushForce = 10f;
            direct.SetAttacker(p);
            // A direct check with no swing: a fixed 100 slash and 10 push go through Shape with
            // the primary flag false and a last argument of 1. The log then prints how the damage
            // and push were rewritten.
            AttackOps.Shape(direct, stats, profile, false, 1f);
            dHits.Clear();
            PutAt(boar, home + fw * 1.6f);
            // The real swing with MasteryMelee2 on runs before the one with it off. The log still
            // prints without first, then with.
            yield return Go(p, boar, false, 4f, true);
            string withStart = Started();
            yield return Done(p, 4f);
            DHit withHit = dHits.FirstOrDefault(x => x.Victim == boar);
            // Same rows minus the mastery, still with Chip DamagePct on melee, so the only
            // difference between the two swings is MasteryMelee2.
            Rows(Off(Stat.MasteryMelee2), Chip(Stat.DamagePct, 1f, Subject.Melee), Off(Stat.MasteryAlternative1));
            yield return W(0.3f);
            dHits.Clear();
            PutAt(boar, home + fw * 1.6f);
            yield return Go(p, boar, false, 4f, true);
            string withoutStart = Started();
            yield return Done(p, 4f);
            DHit withoutHit = dHits.FirstOrDefault(x => x.Victim == boar);
            Line("  t932 Press the Space: direct 100 slash with +100% increased -> slash " + F(direct.m_damage.m_slash, "0.#") + ", push 10 -> " + F(direct.m_pushForce, "0.#")
                + "; real swing (started " + withoutStart + " / " + withStart + ") damage/push "
                + (withoutHit != null ? F(withoutHit.D.GetTotalDamage(), "0.#") + "/" + F(withoutHit.Push, "0.#") : "-") + " without -> "
                + (withHit != null ? F(withHit.D.GetTotalDamage(), "0.#") + "/" + F(withHit.Push, "0.#") : "-")
                + " with (expected direct 85 slash, push 25: 30% of the extra 50 becomes knockback)");

            Clear(p);
            ItemDrop.ItemData chest = Give(p, "ArmorIronChest");
            if (chest != null) p.EquipItem(chest, true);
            ItemDrop.ItemData club = Give(p, "Club");
            if (club != null) p.EquipItem(club, true);
            // The DamagePct row takes its value from the armour source at Per 1 for blunt, capped
            // by LumClipMax. Whatever armour the iron chest gives therefore turns into increased
            // damage.
            Rows(new Mod(Stat.MasteryArmourattacks1, 1f, false), new Mod(Stat.DamagePct, LumClipMax, false) { Form = Form.Inc, From = AffixSource.Armour, Per = 1f, Overs = new[] { Subject.Blunt } }, Off(Stat.MasteryMelee2), Off(Stat.MasteryAlternative1), Off(Stat.MasteryFort1));
            yield return W(0.5f);
            StatSet armourStats = Progress.Current.Stats;
            // Reads back only the armour-sourced part of DamagePct for an attack that is also
            // blunt. This value is both fed to Shape and used in the expected figure.
            float fromArmour = armourStats.FromSource(Stat.DamagePct, AffixSource.Armour, Subjects.Of(new[] { Subject.Attack, Subject.Blunt }));
            HitData butt = new HitData();
            butt.m_damage.m_blunt = 100f;
            butt.SetAttacker(p);
            AttackOps.Shape(butt, armourStats, WeaponAffixes.For(club, false, false, null), false, fromArmour);
            // Expected blunt moved into push: 100 × clamp01(f/(1+f)) × butt.push-share. For
            // example, f = 1 (100%) with a share of 0.3 gives 100 × 0.5 × 0.3 = 15, so blunt 85.
            // The push figure then multiplies 15 by melee.push-per-damage.
            float traded = 100f * Mathf.Clamp01(fromArmour / (1f + fromArmour)) * Tunables.Of("butt.push-share");
            Line("  t932 Broad Butt: armour " + F(p.GetBodyArmor(), "0") + ", increased from armour " + F(fromArmour * 100f, "0") + "%; 100 blunt -> " + F(butt.m_damage.m_blunt, "0.#") + ", push +" + F(butt.m_pushForce, "0.#") + " (expected blunt " + F(100f - traded, "0.#") + ", push +" + F(traded * Tunables.Of("melee.push-per-damage"), "0.#") + ")");

            Rows(new Mod(Stat.MasteryFort1, 1f, false), Ev(Stat.Restore, 5f, Trigger.Kill, Subject.OfFortification), Off(Stat.MasteryMelee2), Off(Stat.MasteryAlternative1), Off(Stat.MasteryArmourattacks1));
            yield return W(0.4f);
            // Adds 20 fortification before taking the baseline, so the alternate hit has something
            // to spend.
            NewResources.AddFortification(20f);
            float fortBefore = NewResources.Fortification;
            ItemDrop.ItemData weapon = p.GetCurrentWeapon();
            HitData altBlow = new HitData();
            altBlow.m_damage.m_blunt = 50f;
            altBlow.SetAttacker(p);
            AttackOps.Shape(altBlow, Progress.Current.Stats, WeaponAffixes.For(weapon, false, false, null), true, 0f);
            HitData primaryBlow = new HitData();
            primaryBlow.m_damage.m_blunt = 50f;
            primaryBlow.SetAttacker(p);
            // Read between the two Shape calls, so the change from fortBefore reflects only the
            // alternate hit. The primary hit after it is expected to add no push.
            float fortAfter = NewResources.Fortification;
            AttackOps.Shape(primaryBlow, Progress.Current.Stats, WeaponAffixes.For(weapon, false, false, null), false, 0f);
            Line("  t932 Recoil Bulwark: fortification limit " + F(NewResources.FortMax, "0") + AgComma + F(fortBefore, "0.#") + " -> " + F(fortAfter, "0.#")
                + " after an alternate hit, its push +" + F(altBlow.m_pushForce, "0.#") + "; a primary hit push +" + F(primaryBlow.m_pushForce, "0.#")
                + " (expected alternate spends " + F(Tunables.Of("fort.push-share") * 100f, "0") + "% = " + F(fortBefore * Tunables.Of("fort.push-share"), "0.#")
                + ", push +" + F(fortBefore * Tunables.Of("fort.push-share") * Tunables.Of("fort.push-per-point"), "0.#") + "; primary 0)");
            // The boar stays alive through the direct shaping above and is removed only once the
            // Recoil Bulwark line is written.
            Gone(boars);

            Clear(p);
            ItemDrop.ItemData sledge = Give(p, "SledgeIron");
            if (sledge != null) p.EquipItem(sledge, true);
            yield return W(0.5f);
            Attack sledgeAttack = sledge.m_shared.m_attack;
            // The prefab area radius is the attack's ray width plus its extra width for
            // characters. Range is the attack's own range.
            float radius = sledgeAttack.m_attackRayWidth + sledgeAttack.m_attackRayWidthCharExtra;
            float range = sledgeAttack.m_attackRange;
            Rows(Off(Stat.MasteryArea1), Off(Stat.MasteryArea2));
            yield return W(0.3f);
            Move(p, home);
            // The player is faced exactly along fw before the calibration swing, so the area
            // centre the swing reports lines up with the probe positions built from fw and rt.
            p.transform.rotation = Quaternion.LookRotation(fw);
            p.SetLookDir(fw, 0f);
            yield return W(0.2f);
            dArea = null;
            // A swing with no target, run only to fill dArea. If nothing reports it, the code
            // falls back to the prefab range straight ahead with no sideways offset.
            yield return Go(p, null, false, 4f, true);
            yield return Done(p, 4f);
            float ahead = dArea != null ? dArea.Ahead : range;
            float side = dArea != null ? dArea.Side : 0f;
            Vector3 centre = home + fw * ahead + rt * side;
            // Three probes: side is 0.75 radius to the right of the circle centre, far is 2 ×
            // radius × LumShare ahead of the player, and front is 0.75 radius ahead of the centre.
            // Each is dropped onto the ground with GroundAt.
            Vector3 sideAt = GroundAt(centre + rt * (radius * 0.75f));
            Vector3 farAt = GroundAt(home + fw * (2f * radius * LumShare));
            Vector3 frontAt = GroundAt(centre + fw * (0.75f * radius));
            Character sideBoar = Mob(p, "Boar", sideAt);
            Character farBoar = Mob(p, "Boar", farAt);
            Character frontBoar = Mob(p, "Boar", frontAt);
            List<Character> areaBoars = new List<Character> { sideBoar, farBoar, frontBoar };
            Tough(areaBoars);
            yield return W(1f);
            Hold(areaBoars);
            List<string> shapes = new List<string>();
            // "circle" turns both area masteries off. Each of the other two names turns on only
            // its own mastery.
            foreach (string shape in new[] { "circle", "Corridor", "Twin Edges" })
            {
                Rows(shape == "Corridor" ? new Mod(Stat.MasteryArea1, 1f, false) : Off(Stat.MasteryArea1), shape == "Twin Edges" ? new Mod(Stat.MasteryArea2, 1f, false) : Off(Stat.MasteryArea2));
                yield return W(0.3f);
                // Player facing and all three boars are reset every pass, because the previous
                // swing may have moved them.
                Move(p, home);
                p.transform.rotation = Quaternion.LookRotation(fw);
                p.SetLookDir(fw, 0f);
                PutAt(sideBoar, sideAt);
                PutAt(farBoar, farAt);
                PutAt(frontBoar, frontAt);
                // Physics.SyncTransforms pushes the new transform positions into the physics
                // scene, so the swing's hit queries see the boars where PutAt just put them.
                Physics.SyncTransforms();
                yield return W(0.2f);
                dHits.Clear();
                dArea = null;
                yield return Go(p, null, false, 4f, true);
                string shapeStart = Started();
                yield return Done(p, 4f);
                // When dArea was reported, the width plus extra and the range the swing actually
                // used are logged beside which probes were struck.
                shapes.Add(shape + " (started " + shapeStart + (dArea != null ? ", radius " + F(dArea.Width + dArea.Extra, "0.0") + ", range " + F(dArea.Range, "0.0") : "")
                    + "): side " + Struck(sideBoar) + ", far " + Struck(farBoar) + ", centre-forward " + Struck(frontBoar));
            }
            Line("  t932 Corridor / Twin Edges: prefab radius " + F(radius, "0.0") + ", range " + F(range, "0.0") + ", circle centre " + F(ahead, "0.0") + " m ahead, " + F(side, "0.0") + " m right; " + string.Join("; ", shapes)
                + " (expected circle: side hit, far not, centre-forward hit; Corridor (90° cone, 2x radius): side not, far hit; Twin Edges (two circles r/√2 left and right): side hit, centre-forward not, far not)");
            Gone(areaBoars);

            Clear(p);
            sword = Give(p, "SwordIron");
            if (sword != null) p.EquipItem(sword, true);
            Move(p, home);
            p.transform.rotation = Quaternion.LookRotation(fw);
            p.SetLookDir(fw, 0f);
            yield return W(0.4f);
            // The troll is put on the ground 2.4 m ahead. Prime then sets its stagger state before
            // each swing: 0 for unprimed, or primed + 0.1, just over the stagger.primed tunable.
            Vector3 trollAt = GroundAt(home + fw * 2.4f);
            Character troll = Mob(p, "Troll", trollAt);
            List<Character> trolls = new List<Character> { troll };
            yield return W(ArenaFlat);
            Tough(trolls);
            Hold(trolls);
            float primed = Tunables.Of("stagger.primed");
            Rows(new Mod(Stat.MasteryStagger1, 1f, false), Off(Stat.MasteryStagger2), Off(Stat.MasteryClubs2), Off(Stat.MasteryAlternative1));
            yield return W(0.3f);
            Prime(troll, 0f);
            PutAt(troll, trollAt);
            dHits.Clear();
            yield return Go(p, troll, false, 4f, true);
            string unprimedStart = Started();
            yield return Done(p, 4f);
            // Damage taken on the unprimed hit is the denominator of the ratio. If it is 0 or
            // less, the ratio prints as "-".
            float unprimed = Took(troll);
            yield return W(0.5f);
            Prime(troll, primed + 0.1f);
            PutAt(troll, trollAt);
            dHits.Clear();
            yield return Go(p, troll, false, 4f, true);
            string primedStart = Started();
            List<float> plainStagger = new List<float>();
            // HeavyStagger fills plainStagger. Its first entry is logged here and read again by
            // the Precise Control line, so these two trials must stay in this order.
            yield return HeavyStagger(troll, plainStagger);
            float primedTook = Took(troll);
            DHit crush = dHits.FirstOrDefault(x => x.Victim == troll);
            Line("  t932 Crushing Blow: troll " + F(troll != null ? Vector3.Distance(troll.transform.position, p.transform.position) : -1f, "0.0") + " m away; unprimed hit (started " + unprimedStart + ") " + F(unprimed, "0.#")
                + ", primed hit (started " + primedStart + ") " + F(primedTook, "0.#") + " (ratio " + (unprimed > 0f ? F(primedTook / unprimed) : "-") + "), stagger multiplier " + (crush != null ? F(crush.Stagger, "0.#") : "-")
                + ", heavy stagger lasted " + F(plainStagger[0]) + " s (expected ratio ~" + F(Tunables.Of("crush.damage")) + " give or take the swing's random spread, stagger multiplier >= 100, the troll staggers)");
            yield return W(1f);

            // Repeats the crush set-up with MasteryStagger2 also on. An unprimed swing runs first,
            // and its hits are dropped by the Clear before the primed swing.
            Rows(new Mod(Stat.MasteryStagger1, 1f, false), new Mod(Stat.MasteryStagger2, 1f, false), Off(Stat.MasteryClubs2), Off(Stat.MasteryAlternative1));
            yield return W(0.3f);
            Prime(troll, 0f);
            PutAt(troll, trollAt);
            yield return Go(p, troll, false, 4f, true);
            yield return Done(p, 4f);
            Prime(troll, primed + 0.1f);
            PutAt(troll, trollAt);
            dHits.Clear();
            yield return Go(p, troll, false, 4f, true);
            string controlStart = Started();
            List<float> controlledStagger = new List<float>();
            yield return HeavyStagger(troll, controlledStagger);
            yield return W(0.3f);
            // Stagger damage as a share of the threshold. Max(1, …) keeps the divisor at least 1,
            // and a missing troll gives -1, which prints as -100%.
            float gauge = troll != null ? troll.m_staggerDamage / Mathf.Max(1f, troll.GetStaggerTreshold()) : -1f;
            Line("  t932 Precise Control: heavy stagger " + F(plainStagger[0]) + " s without -> " + F(controlledStagger[0]) + " s with (started " + controlStart + "), gauge after it " + F(gauge * 100f, "0")
                + "% of the threshold (expected about 1/" + F(Tunables.Of("control.speed")) + " of the length, gauge >= " + F(Tunables.Of("control.linger") * 100f, "0") + "%)");
            yield return W(1f);

            Clear(p);
            ItemDrop.ItemData plainClub = Give(p, "Club");
            if (plainClub != null) p.EquipItem(plainClub, true);
            yield return W(0.4f);
            List<string> clubs = new List<string>();
            foreach (bool on in new[] { false, true })
            {
                Rows(on ? new Mod(Stat.MasteryClubs2, 1f, false) : Off(Stat.MasteryClubs2), Off(Stat.MasteryStagger1), Off(Stat.MasteryStagger2), Off(Stat.MasteryAlternative1), Off(Stat.MasteryMelee2), Off(Stat.MasteryArmourattacks1));
                yield return W(0.3f);
                float since = Time.time;
                while (troll != null && troll.IsStaggering() && Time.time - since < 4f) yield return null;
                Prime(troll, primed + 0.1f);
                // The troll is set at 2.2 m, without GroundAt, unlike the 2.4 m grounded spot used
                // in the stagger trials.
                PutAt(troll, home + fw * 2.2f);
                dHits.Clear();
                yield return Go(p, troll, false, 4f, true);
                string clubStart = Started();
                yield return Done(p, 4f);
                DHit hit = dHits.FirstOrDefault(x => x.Victim == troll);
                clubs.Add((on ? "with" : "without") + " (started " + clubStart + "): push " + (hit != null ? F(hit.Push, "0.#") : "-")
                    + ", stagger multiplier " + (hit != null ? F(hit.Stagger, "0.###") : "-") + ", club flag " + (hit != null && (hit.Flags & 4) != 0));
            }
            Line("  t932 Precise Club: " + string.Join("; ", clubs) + " (expected with: push x" + F(1f - Tunables.Of("club.trade")) + ", stagger multiplier x(1 + traded push x " + F(Tunables.Of("club.stagger-per-push"), "0.###") + "))");
            Gone(trolls);

            Clear(p);
            ItemDrop.ItemData buckler = Give(p, "ShieldBronzeBuckler");
            sword = Give(p, "SwordIron");
            // The sword is wielded before the buckler, and each Wield is waited on before the
            // next.
            yield return Wield(p, sword, 4f);
            yield return Wield(p, buckler, 4f);
            yield return W(0.5f);
            Character foe = Mob(p, "Boar", home + fw * 1.8f);
            List<Character> foes = new List<Character> { foe };
            Tough(foes);
            yield return W(1f);
            Hold(foes);
            List<string> mirror = new List<string>();
            foreach (bool on in new[] { false, true })
            {
                Rows(new Mod(Stat.ReflectPct, 1f, false), on ? new Mod(Stat.MasteryReflect1, 1f, false) : Off(Stat.MasteryReflect1));
                yield return W(0.4f);
                Move(p, home);
                PutAt(foe, home + fw * 1.8f);
                Look(p, foe.transform.position);
                yield return W(0.2f);
                float since = Time.realtimeSinceStartup;
                while (Busy(p).Length > 0 && Time.realtimeSinceStartup - since < 4f) yield return null;
                dHits.Clear();
                p.AddStamina(999f);
                // The blow comes from the foe, flies opposite to the player's facing, can be
                // blocked and cannot be dodged: 20 slash plus 10 fire.
                HitData blow = new HitData { m_point = p.GetCenterPoint(), m_dir = -Fw(p), m_hitType = HitData.HitType.EnemyHit, m_blockable = true, m_dodgeable = false };
                blow.m_damage.m_slash = 20f;
                blow.m_damage.m_fire = 10f;
                blow.SetAttacker(foe);
                // Blocking is forced on just for this Damage call and switched off right after.
                // IsBlocking and Busy are captured first, so the log shows the state the blow met.
                p.m_blocking = true;
                p.m_blockTimer = 1f;
                bool blocking = p.IsBlocking();
                string busy = Busy(p);
                p.Damage(blow);
                p.m_blocking = false;
                yield return W(0.4f);
                DHit back = dHits.FirstOrDefault(x => x.Victim == foe);
                // Bit 8 of the returned hit's Flags is logged as the reflected flag. Blunt, slash
                // and fire are all printed so the with and without passes can be compared.
                mirror.Add((on ? "with" : "without") + " (blocking " + blocking + (busy.Length > 0 ? AgComma + busy : "") + "): reflected "
                    + (back == null ? "nothing" : "blunt " + F(back.D.m_blunt, "0.#") + " slash " + F(back.D.m_slash, "0.#") + " fire " + F(back.D.m_fire, "0.#") + ", reflected flag " + ((back.Flags & 8) != 0)));
            }
            Line("  t932 Clean Mirror: blocked 20 slash + 10 fire; " + string.Join("; ", mirror) + " (expected without: all of it as blunt; with: slash and fire in the hit's own proportions, flagged reflected, no crit)");
            Gone(foes);

            List<string> points = new List<string>();
            foreach (string name in new[] { "Bow", "Battleaxe", "SwordIron" })
            {
                Clear(p);
                ItemDrop.ItemData item = Give(p, name);
                // A weapon that Give cannot produce is skipped, and its entry is simply missing
                // from the log.
                if (item == null) continue;
                p.EquipItem(item, true);
                yield return W(0.3f);
                Skills.SkillType skill = item.m_shared.m_skillType;
                Rows(new Mod(Stat.AttrMight, 50f, false), Off(Stat.MasteryAttrs1));
                yield return W(0.3f);
                // Might 50 is present in both readings; only MasteryAttrs1 changes. The difference
                // is how many of Might's points count toward the weapon's skill.
                float before = StatText.AttrPoints(skill, Progress.Current.Stats, null);
                Rows(new Mod(Stat.AttrMight, 50f, false), new Mod(Stat.MasteryAttrs1, 1f, false));
                yield return W(0.3f);
                float after = StatText.AttrPoints(skill, Progress.Current.Stats, null);
                points.Add(name + " (" + skill + ") " + F(before, "0.#") + " -> " + F(after, "0.#"));
            }
            // The expectations scale Might's 50 by attrs.might-covers in full for the bow and by
            // half (25) for the battleaxe. The sword expects no gain.
            Line("  t932 Shifted Requirements: weapon attribute points " + string.Join("; ", points) + " (expected Bow +" + F(50f * Tunables.Of("attrs.might-covers"), "0.#") + ", Battleaxe +" + F(25f * Tunables.Of("attrs.might-covers"), "0.#") + " (two attributes averaged), SwordIron +0)");

            Clear(p);
            // Adds 100 flat max eitr and fills eitr before the sceptre swing, so the eitr pool is
            // full when it starts.
            Rows(new Mod(Stat.MaxEitrFlat, 100f, false));
            ItemDrop.ItemData sceptre = Give(p, "PT_SceptrePious");
            if (sceptre != null) p.EquipItem(sceptre, true);
            yield return W(0.5f);
            p.AddEitr(999f);
            Character tgt = Mob(p, "Boar", home + fw * 1.6f);
            List<Character> targets = new List<Character> { tgt };
            Tough(targets);
            yield return W(1f);
            Hold(targets);
            // With no sceptre the profile is left at its default, and the log prints those default
            // fields.
            WeaponProfile sceptreProfile = sceptre == null ? default(WeaponProfile) : WeaponAffixes.For(sceptre, false, false, null);
            tagLog.Clear();
            dHits.Clear();
            yield return Go(p, tgt, false, 4f, true);
            string smiteStart = Started();
            // The current attack is read only when dGo is set. Otherwise the attack type prints as
            // AgNone.
            Attack swung = dGo ? p.m_currentAttack : null;
            string attackType = swung != null ? swung.m_attackType.ToString() : AgNone;
            yield return Done(p, 4f);
            DHit smite = dHits.FirstOrDefault(x => x.Victim == tgt);
            Line("  t932 Sceptre is a melee attack: kind " + sceptreProfile.Kind + ", combat " + sceptreProfile.Combat + ", groups " + sceptreProfile.Groups + ", attack type " + attackType
                + " (started " + smiteStart + "), primary flag " + (smite != null && (smite.Flags & 1) != 0) + ", hit tags " + Tags()
                + " (expected combat Melee, a melee attack type, the blow tagged as a melee attack; Smite adds Strike/Area)");
            Gone(targets);
            Rows();
        }
    }
}
