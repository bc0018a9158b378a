/*
 * Drives the player through a series of in-game sledge swings and writes one result line per
 * scenario, each with its expected values: aftershock counting, the alternate attack under
 * MasterySlam1, circle-versus-line hits under MasterySlam2, aftershock placement under
 * MasteryAftershock1, and spore and ridge behaviour under MasterySlam3. Each scenario applies a
 * mod set with Rows and waits briefly. It then clears raHits or snapshots a counter such as
 * Aftershock.Erupted or Slams.Raised, swings with Go and waits again. Finally it reads the
 * difference or the recorded hits. Fields such as raHits, raProbe, raRay, raAreas and raCentre are
 * filled during a swing, so each reset has to come before the swing it measures.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Jotunn.Utils;
using Jotunn.Managers;
using Splatform;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Runs as a coroutine, so every yield hands control back for real-time waits or nested
        /// routines. It ends with the sledge unequipped.
        /// </summary>
        static IEnumerator SlamMasteries(Player p)
        {
            Clear(p);
            var sledge = Give(p, "SledgeIron");
            yield return Wield(p, sledge, 4f);
            // The first scenario gets only the aftershock chance mod.
            Rows(new[] { new Mod(Stat.AftershockChance, 1f, false) });
            yield return new WaitForSecondsRealtime(0.3f);

            var fwd = RaFwd(p);
            var right = Vector3.Cross(Vector3.up, fwd);
            var four = new List<Character>();
            for (var i = 0; i < 4; i++)
            {
                // Offsets i - 1.5 give -1.5, -0.5, 0.5 and 1.5 m along the right axis, which puts
                // the four greydwarves in a row 1 m apart, 2.2 m in front of the player.
                four.Add(RaMob("Greydwarf", p.transform.position + fwd * 2.2f + right * (i - 1.5f), 100000f));
            }
            yield return new WaitForSecondsRealtime(ArenaFlat);
            Calm(four);
            raHits.Clear();
            // Baseline for two deltas. soon is taken after the 1.6 s pin and later after 2.5 s
            // more, so an aftershock set off by another aftershock would show as later being
            // greater than soon.
            var erupted = Aftershock.Erupted;
            // A null mob maps to Vector3.zero so that index i still matches four[i] when RaPin
            // uses the list.
            var fourAt = four.Select(c => c != null ? c.transform.position : Vector3.zero).ToList();
            RaHold(four);
            // Emptied so the reported probe text comes only from this swing.
            raProbe = "";
            RaSwing(p, false);
            yield return RaPin(four, fourAt, 1.6f);
            var soon = Aftershock.Erupted - erupted;
            yield return new WaitForSecondsRealtime(2.5f);
            var later = Aftershock.Erupted - erupted;
            // Slam hits are counted per distinct character and exclude anything tagged Aftershock.
            // Aftershock hits keep duplicates, so comparing Count with the distinct count reveals
            // an enemy struck twice.
            var slamHit = raHits.Where(x => (x.Tags & HitTag.Slam) != 0 && (x.Tags & HitTag.Aftershock) == 0).Select(x => x.C).Distinct().Count();
            var shockHits = raHits.Where(x => (x.Tags & HitTag.Aftershock) != 0).ToList();
            var shockEnemies = shockHits.Select(x => x.C).Distinct().Count();
            Line($"  t921 one aftershock per slam, none from an aftershock: slam hit {slamHit} greydwarves, aftershocks +{soon} (4 s later +{later}), aftershock hits {shockHits.Count} on {shockEnemies} enemies; {Aftershock.Last}; slam {raProbe} (expected 4 hit, +1 and still +1, one aftershock hit per enemy)");
            Gone(four);
            yield return new WaitForSecondsRealtime(0.5f);

            Rows(new[] { new Mod(Stat.MasterySlam1, 1f, false), new Mod(Stat.AftershockChance, 1f, false) });
            yield return new WaitForSecondsRealtime(0.3f);
            // Records whether the sledge offers an alternate attack while MasterySlam1 is active.
            var sledgeAlt = sledge.HaveSecondaryAttack();
            erupted = Aftershock.Erupted;
            yield return Go(p, null, true, 4f, true);
            var strikeStarted = Started();
            // The current attack is read only when dGo is set after Go; otherwise strikeKind
            // reports "no attack".
            var strike = dGo ? p.m_currentAttack : null;
            var strikeKind = strike == null ? "no attack" : strike.m_attackType.ToString() + ", ground strike " + GroundStrike.Is(strike);
            yield return new WaitForSecondsRealtime(1.8f);
            var strikeShocks = Aftershock.Erupted - erupted;
            p.UnequipItem(sledge, true);
            // Falls back to Battleaxe when the THSwordKrom prefab is absent from ObjectDB.
            var heavyName = ObjectDB.instance.GetItemPrefab("THSwordKrom") != null ? "THSwordKrom" : "Battleaxe";
            var heavy = Give(p, heavyName);
            // Remains the reported text if Give returns null, so the result line still prints.
            var heavyNote = heavyName + ": no item";
            if (heavy != null)
            {
                yield return Wield(p, heavy, 4f);
                yield return new WaitForSecondsRealtime(0.5f);
                // The empty mod set gives the baseline run without the mastery.
                Rows(Array.Empty<Mod>());
                yield return new WaitForSecondsRealtime(0.3f);
                var plainFrom = p.transform.position;
                yield return Go(p, null, true, 4f, true);
                var plainStarted = Started();
                var plain = dGo ? p.m_currentAttack : null;
                var plainKind = plain != null ? plain.m_attackType.ToString() : AgNone;
                yield return new WaitForSecondsRealtime(2f);
                // DistanceXZ ignores height, so this measures only how far the alternate attack
                // carried the player across the ground. The expectation with the mastery is about
                // 0 m.
                var plainMoved = Utils.DistanceXZ(plainFrom, p.transform.position);
                Rows(new[] { new Mod(Stat.MasterySlam1, 1f, false) });
                yield return new WaitForSecondsRealtime(0.3f);
                var masteryFrom = p.transform.position;
                yield return Go(p, null, true, 4f, true);
                var masteryStarted = Started();
                var mastery = dGo ? p.m_currentAttack : null;
                var masteryKind = mastery == null
                    ? AgNone
                    : mastery.m_attackType.ToString() + ", ground strike " + GroundStrike.Is(mastery) + ", slam " + Slams.IsSlam(mastery);
                yield return new WaitForSecondsRealtime(2f);
                var masteryMoved = Utils.DistanceXZ(masteryFrom, p.transform.position);
                heavyNote = heavyName + " alt without the mastery: started " + plainStarted + AgComma + plainKind + ", moved " + plainMoved.ToString("0.0") + " m; with it: started " + masteryStarted + AgComma + masteryKind + ", moved " + masteryMoved.ToString("0.0") + " m";
                p.UnequipItem(heavy, true);
                // Removing the item after unequipping keeps the heavy weapon out of the inventory
                // for the later scenarios.
                p.GetInventory().RemoveItem(heavy);
            }
            Line("  t921 Ground Strike (MasterySlam1): sledge offers an alt " + sledgeAlt + ", started " + strikeStarted + AgComma + strikeKind + ", aftershocks +" + strikeShocks + "; " + heavyNote + " (expected sledge alt True, Area, ground strike True, +1; heavy alt with the mastery Area/ground strike/slam True and moved ~0 m)");
            yield return Wield(p, sledge, 4f);

            // Reports what is actually held after re-wielding the sledge. The Fault Line result
            // depends on the sledge's attack.
            var inHand = p.GetCurrentWeapon()?.m_shared.m_name ?? "nothing";
            Rows(Array.Empty<Mod>());
            yield return new WaitForSecondsRealtime(0.3f);
            fwd = RaFwd(p);
            right = Vector3.Cross(Vector3.up, fwd);
            var home = p.transform.position;
            RaAim(p, home, fwd);
            yield return new WaitForSecondsRealtime(0.2f);
            // Zeroed so a non-zero value afterwards can only come from this probe swing. If either
            // stays zero, radius and range fall back to the sledge's attack ray width and range,
            // with the centre straight ahead.
            raRay = 0f;
            raAreas = 0;
            yield return Go(p, null, false, 4f, true);
            yield return Done(p, 4f);
            var radius = raRay > 0f ? raRay : sledge.m_shared.m_attack.m_attackRayWidth;
            var range = sledge.m_shared.m_attack.m_attackRange;
            var ahead = raAreas > 0 ? Vector3.Dot(raCentre - home, fwd) : range;
            var aside = raAreas > 0 ? Vector3.Dot(raCentre - home, right) : 0f;
            var centre = home + fwd * ahead + right * aside;
            // The line keeps the circle's area. For example, with radius 2, line-width 1 and
            // line-max 8: area ≈ 12.57, length = min(12.57, 8) = 8, width = max(1, 1.57) = 1.57.
            var minWidth = Mathf.Max(0.6f, Tunables.Of("slam.line-width"));
            var area = Mathf.PI * radius * radius;
            var length = Mathf.Min(area / minWidth, Mathf.Max(4f, Tunables.Of("slam.line-max")));
            var width = Mathf.Max(minWidth, area / length);
            // B sits half the line width plus 1 m to the side of the circle centre, so it lies
            // outside the line. With the numbers above it is 1.79 m off, still inside a 2 m
            // circle.
            var off = width * 0.5f + 1f;
            // A sits 1.5 m past the circle's far edge but at least 1 m short of the line's end.
            // The circle should miss it and the line should hit it.
            var farEnd = home + fwd * Mathf.Min(length - 1f, ahead + radius + 1.5f);
            var besideAt = centre + right * off;
            var farMob = RaMob("Greydwarf", farEnd, 100000f);
            var besideMob = RaMob("Greydwarf", besideAt, 100000f);
            var pair = new List<Character> { farMob, besideMob };
            yield return new WaitForSecondsRealtime(ArenaFlat);
            RaHold(pair);
            var pairAt = pair.Select(c => c.transform.position).ToList();
            // Pry runs before every measured swing with the same home, facing, pair and saved
            // positions.
            yield return Pry(p, home, fwd, pair, pairAt);
            raHits.Clear();
            // "-" marks a probe that this swing left untouched.
            raProbe = "-";
            yield return Go(p, null, false, 4f, true);
            var circleStarted = Started();
            yield return Done(p, 4f);
            var circleA = SlamHit(farMob);
            var circleB = SlamHit(besideMob);
            var circleProbe = raProbe;
            var circleSlam = Slams.Last;
            // Same mobs and positions with MasterySlam2, so the expected hits flip from False/True
            // to True/False.
            Rows(new[] { new Mod(Stat.MasterySlam2, 1f, false) });
            yield return new WaitForSecondsRealtime(0.3f);
            yield return Pry(p, home, fwd, pair, pairAt);
            raHits.Clear();
            yield return Go(p, null, false, 4f, true);
            var lineStarted = Started();
            yield return Done(p, 4f);
            var lineA = SlamHit(farMob);
            var lineB = SlamHit(besideMob);
            var lineSlam = Slams.Last;
            // Distance and height of A are reported so a miss can be traced to placement.
            var farDistance = Vector3.Distance(home, pairAt[0]);
            var farUp = pairAt[0].y - home.y;
            Line($"  t921 Fault Line (MasterySlam2): in hand {inHand}, swings started {circleStarted}/{lineStarted}, circle r {radius:0.0} m (centre {ahead:0.0} m ahead, {aside:0.0} m right) -> line {length:0.0} x {width:0.0} m; circle hit A (ahead {farDistance:0.0} m, {farUp:0.0} m up) {circleA}, B (beside, {off:0.0} m off the centre) {circleB}; line hit A {lineA}, B {lineB} [circle: {circleSlam}; {circleProbe}] [line: {lineSlam}] (expected circle False/True, line True/False)");

            // A moves to 0.3 m inside the line's end (never closer than 1 m). SyncTransforms makes
            // physics queries see the new position straight away, and pairAt[0] is updated so Pry
            // and RaPin hold A at its new spot.
            PutAt(farMob, RaGround(home + fwd * Mathf.Max(1f, length - 0.3f)));
            Physics.SyncTransforms();
            pairAt[0] = farMob.transform.position;
            Rows(new[] { new Mod(Stat.MasterySlam2, 1f, false), new Mod(Stat.AftershockChance, 1f, false) });
            yield return new WaitForSecondsRealtime(0.3f);
            yield return Pry(p, home, fwd, pair, pairAt);
            raHits.Clear();
            var shocksWithout = Aftershock.Erupted;
            yield return Go(p, null, false, 4f, true);
            var withoutStarted = Started();
            yield return RaPin(pair, pairAt, 3f);
            yield return Done(p, 4f);
            var withoutA = ShockHit(farMob);
            var withoutB = ShockHit(besideMob);
            // Delta from the snapshot taken just before this swing.
            shocksWithout = Aftershock.Erupted - shocksWithout;
            // Adds MasteryAftershock1, which is expected to move the aftershock hit from B beside
            // the hammer to A at the far end.
            Rows(new[] { new Mod(Stat.MasterySlam2, 1f, false), new Mod(Stat.AftershockChance, 1f, false), new Mod(Stat.MasteryAftershock1, 1f, false) });
            yield return new WaitForSecondsRealtime(0.3f);
            yield return Pry(p, home, fwd, pair, pairAt);
            raHits.Clear();
            var shocksWith = Aftershock.Erupted;
            yield return Go(p, null, false, 4f, true);
            var withStarted = Started();
            yield return RaPin(pair, pairAt, 3f);
            yield return Done(p, 4f);
            var withA = ShockHit(farMob);
            var withB = ShockHit(besideMob);
            shocksWith = Aftershock.Erupted - shocksWith;
            farDistance = Vector3.Distance(home, pairAt[0]);
            farUp = pairAt[0].y - home.y;
            Line($"  t921 Shifted Aftershock (MasteryAftershock1): swings started {withoutStarted}/{withStarted}, aftershocks +{shocksWithout}/+{shocksWith}, without it hit far-end A ({farDistance:0.0} m, {farUp:0.0} m up) {withoutA}, beside-the-hammer B {withoutB}; with it A {withA}, B {withB} (expected without False/True, with True/False)");
            Gone(pair);
            yield return new WaitForSecondsRealtime(0.5f);

            // Clearing created targets lets FirstOrDefault below find only a spore grown by this
            // scenario's first slam.
            RaClearCreated();
            Rows(new[] { new Mod(Stat.MasterySlam3, 1f, false), new Mod(Stat.SporeOnImpact, 1f, false) });
            yield return new WaitForSecondsRealtime(0.3f);
            RaAim(p, home, fwd);
            yield return new WaitForSecondsRealtime(0.2f);
            yield return Go(p, null, false, 4f, true);
            var firstStarted = Started();
            yield return Done(p, 4f);
            var spore = CreatedTargets.All.FirstOrDefault(c => c != null && c.Kind == CreatedKind.Spore);
            var firstRidge = GameObject.Find("PT_Ridge") != null;
            var sporeGrown = spore != null;
            var sporeOff = -1f;
            // Snapshots the ridge counter and resets both text fields to "-", so the reported
            // values belong to the second slam only.
            var raisedBefore = Slams.Raised;
            raBefore = "-";
            Slams.Last = "-";
            RaAim(p, home, fwd);
            yield return new WaitForSecondsRealtime(0.2f);
            yield return Go(p, null, false, 4f, true);
            var secondStarted = Started();
            // sporeOff stays -1 when there is no spore or no current attack.
            if (spore != null && dGo && p.m_currentAttack != null)
            {
                sporeOff = Vector3.Distance(spore.transform.position, Slams.SlamPoint(p.m_currentAttack));
            }
            GameObject ridge = null;
            var raisedAfter = -1f;
            var swungAt = Time.time;
            // Polls once per frame for up to 3 s. raisedAfter records the delay to the first frame
            // the ridge exists and stays -1 if it never appears.
            while (Time.time - swungAt < 3f)
            {
                var found = GameObject.Find("PT_Ridge");
                if (found != null && ridge == null)
                {
                    ridge = found;
                    raisedAfter = Time.time - swungAt;
                }
                if (ridge != null)
                {
                    break;
                }
                yield return null;
            }
            var box = ridge != null ? ridge.GetComponent<BoxCollider>() : null;
            var ridgeNote = ridge == null
                ? "NONE"
                : "raised " + raisedAfter.ToString("0.0") + " s after the swing, " + (box == null ? "no collider" : box.size.x.ToString("0.0") + " m long, layer " + LayerMask.LayerToName(ridge.layer));
            // Also true when the first slam grew no spore.
            var consumed = spore == null;
            var stood = 0f;
            // A destroyed GameObject compares equal to null in Unity, so the loop ends when the
            // ridge disappears or after ridge-seconds plus 2 s.
            while (ridge != null && stood < Tunables.Of("slam.ridge-seconds") + 2f)
            {
                stood += Time.deltaTime;
                yield return null;
            }
            // Only a ridge that was found and has since gone gets its standing time appended.
            if (ridge == null && raisedAfter >= 0f)
            {
                ridgeNote = ridgeNote + ", stood " + stood.ToString("0.0") + " s";
            }
            yield return new WaitForSecondsRealtime(1f);
            var raised = Slams.Raised - raisedBefore;
            // After one more second, a fresh lookup catches a ridge that outlived the wait.
            var laterRidge = GameObject.Find("PT_Ridge") != null ? "STILL THERE" : "gone";
            var ridgeLength = Tunables.Of("slam.ridge-length");
            var ridgeSeconds = Tunables.Of("slam.ridge-seconds");
            Line($"  t921 Raise the Ground (MasterySlam3): swings started {firstStarted}/{secondStarted}, spore {sporeOff:0.0} m from the second slam's point; slam 1 grew a spore {sporeGrown}, ridge {firstRidge}; slam 2 on it: spore consumed {consumed}, ridge {ridgeNote}, ridges raised +{raised} [before the slam: {raBefore}; slam: {Slams.Last}], later ridge {laterRidge} (expected True, False; True, raised {ridgeLength:0.0} m static_solid, gone after ~{ridgeSeconds:0} s)");
            // Removes created targets so they do not carry into later tests.
            RaClearCreated();
            p.UnequipItem(sledge, true);
        }
    }
}
