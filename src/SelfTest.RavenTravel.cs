/*
 * Runs, as a coroutine inside the live game, a test of raven shots and raven flight, yielding
 * between steps so the world can update. It first measures shot reach and the heights of the
 * return arc. It then fires one shot back past two pinned enemies and checks that a single return
 * hits each of them once, with the share set by tuning. Next it deploys the normal and then the
 * greater flight form, checking low flight, eitr and stamina drain, locked attacks and, for the
 * greater form, harm to the enemy below. Each check writes a line that gains "! FAIL" when its
 * condition is false, and finally blocks restore the flags and constraints it changed.
 */
using System.Collections;
using System.Collections.Generic;
using PassiveTree.Gems;
using PassiveTree.Ravens;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        static IEnumerator RavenTravelStep(Player p)
        {
            // The report length before this step is kept so Summary at the end can be given where
            // this step's own lines begin.
            var start = nt.Length;
            // The earlier TestOn value is kept and put back in the outer finally, rather than
            // forced off, so this step can run inside a test that already set it.
            var wasTesting = RavenPool.TestOn;
            RavenPool.TestOn = true;
            try
            {
                // Yielding the nested enumerator runs it to its end before this step continues.
                yield return GbOpenGround(p);
                Rows(new Mod(Stat.FlockShots, 1f));
                yield return new WaitForSecondsRealtime(0.5f);
                // Ravens already out are given one cloak round trip plus ten seconds to come back,
                // so a raven that never returns cannot hang the test.
                var settle = Time.time + RavenPool.CloakRoundTrip + 10f;
                while (RavenPool.Away > 0 && Time.time < settle) yield return null;

                var origin = p.transform.position;
                // Facing is flattened onto the horizontal plane, so the launch point below is
                // always 10 m ahead and 1 m up, whatever the player's pitch.
                var facing = Vector3.ProjectOnPlane(p.transform.forward, Vector3.up).normalized;
                var rb = p.GetComponent<Rigidbody>();
                // The player's constraints are saved here and restored in the finally, because the
                // player is frozen in place for the whole shot test.
                var k = rb.constraints;
                var near = new List<Character> { GbFoe(p, 3.5f, 0f) };
                var far = new List<Character> { GbFoe(p, 7f, 0f) };
                try
                {
                    rb.constraints = RigidbodyConstraints.FreezeAll;
                    Calm(near);
                    Calm(far);
                    var from = origin + facing * 10f + Vector3.up;
                    Place(p, near[0], from, 0.65f);
                    Place(p, far[0], from, ArenaBumpsMax);
                    // Both foes are frozen so the return path sampled later passes the same fixed
                    // positions every run.
                    foreach (var foe in new[] { near[0], far[0] })
                        foe.GetComponent<Rigidbody>().constraints = RigidbodyConstraints.FreezeAll;
                    yield return new WaitForSecondsRealtime(ArenaBumpsMax);
                    foreach (var foe in new[] { near[0], far[0] })
                    {
                        // 5000 health means the 100-damage hits never kill, so health lost can be
                        // read as 5000 minus current health.
                        foe.SetMaxHealth(5000f);
                        foe.SetHealth(5000f);
                    }

                    var sortie = GemCatalog.Find("spell-raven-storm").P("sortie");
                    // Each reach must match its target within 0.1 m: a result 0.05 m off passes,
                    // and one 0.1 m off fails.
                    var nearReach = Reach(origin, facing, 1f, sortie);
                    var farReach = Reach(origin, facing, sortie + GbClear, sortie);
                    var cloak = Reach(origin, facing, 1f, RavenPool.CloakDistance);
                    Line(string.Format("  storm near/far {0:0.#}/{1:0.#} m, cloak {2:0.#} m", nearReach, farReach, cloak)
                        + (Mathf.Abs(nearReach - sortie) < 0.1f && Mathf.Abs(farReach - sortie - GbClear) < 0.1f
                            && Mathf.Abs(cloak - RavenPool.CloakDistance) < 0.1f ? "" : "  ! FAIL"));

                    // The span from the launch point to the origin is about 10.05 m (10 m ahead, 1
                    // m up). The fraction 1 - 3/span is therefore about 0.70, a point 3 m before
                    // the flock. The arc must dip below zero at its midpoint, be at most 0.01
                    // there, and be above 1.5 on arrival.
                    var span = Vector3.Distance(from, origin);
                    var midpoint = RavenPool.ReturnLift(0.5f, span, span);
                    var beforeClimb = RavenPool.ReturnLift(1f - 3f / span, span, span);
                    var atFlock = RavenPool.ReturnLift(1f, span, span);
                    Line(string.Format("  terrain-relative return arc: midpoint {0:0.00} m, before climb {1:0.00} m, at flock {2:0.00} m",
                        midpoint, beforeClimb, atFlock)
                        + (midpoint < 0f && beforeClimb <= 0.01f && atFlock > 1.5f ? "" : "  ! FAIL"));

                    // One direct 100-damage copy on the near foe measures the full health loss
                    // that the split return is later compared against. The foe is healed again so
                    // the return starts from 5000.
                    var hit = new HitData.DamageTypes { m_damage = 100f };
                    GemHits.DealCopy(near[0], p, hit, from, HitTag.Gem | HitTag.Raven);
                    yield return new WaitForSecondsRealtime(0.4f);
                    var full = 5000f - near[0].GetHealth();
                    near[0].SetHealth(5000f);

                    var firstHits = 0;
                    var secondHits = 0;
                    var first = 0f;
                    var second = 0f;
                    var firstRaw = 0f;
                    var secondRaw = 0f;
                    // The observer adds up hit count, raw damage and health lost for each of the
                    // two foes. Hits on any other target are ignored.
                    RavenPool.ObserveReturn = (target, raw, lost) =>
                    {
                        if (target == near[0]) { firstHits++; firstRaw += raw; first += lost; }
                        else if (target == far[0]) { secondHits++; secondRaw += raw; second += lost; }
                    };
                    // A launch needs at least one idle raven, so the test waits for one, bounded
                    // by a round trip plus five seconds.
                    var idleBy = Time.time + RavenPool.CloakRoundTrip + 5f;
                    while (RavenPool.Idle == 0 && Time.time < idleBy) yield return null;

                    var closestNear = float.MaxValue;
                    var closestFar = float.MaxValue;
                    // The homed count is taken now, and the later check requires that it rose by
                    // exactly one.
                    var homed = RavenPool.Homed;
                    Move(p, origin);
                    var shot = RavenPool.SkillShot.Launch(from, null, false, false);
                    var shotFrom = from;
                    var launched = Time.time;
                    // The expected return time is the straight distance from the launch point to
                    // the player's centre, divided by the current raven speed.
                    var expected = Vector3.Distance(shotFrom, p.GetCenterPoint()) / RavenPool.Speed(Progress.Current.Stats);
                    // Damage is set and the shot finished only when Launch returned a shot. A null
                    // shot is reported as not launched and fails.
                    if (shot != null)
                    {
                        shot.Damage = hit;
                        shot.Finish();
                    }
                    var deadline = Time.time + expected + 1f;
                    // The player is pinned to the origin every frame. The return point is sampled
                    // at the elapsed share of the expected time, clamped to 0..1, and its closest
                    // approach to each foe is tracked for the report line only.
                    while (RavenPool.Away > 0 && Time.time < deadline)
                    {
                        Move(p, origin);
                        var at = RavenPool.ReturnPoint(shotFrom, p, Mathf.Clamp01((Time.time - launched) / expected));
                        closestNear = Mathf.Min(closestNear, Vector3.Distance(at, near[0].GetCenterPoint()));
                        closestFar = Mathf.Min(closestFar, Vector3.Distance(at, far[0].GetCenterPoint()));
                        yield return null;
                    }
                    Line(string.Format(
                        "  test shot launched {0}, returned {1}, return {2:0.00}s (expected {3:0.00}s), nearest approach {4:0.0}/{5:0.0} m, enemy {6}/{7}, targets {8} / {9}, player {10}",
                        shot != null, RavenPool.Homed > homed, Time.time - launched, expected, closestNear, closestFar,
                        GemRuntime.Enemy(near[0], p), GemRuntime.Enemy(far[0], p),
                        near[0].transform.position, far[0].transform.position, p.transform.position));
                    // The check passes only if exactly one raven homed and it did so before the
                    // deadline of the expected time plus one second.
                    Line("  home directly from the shot endpoint"
                        + (shot != null && RavenPool.Homed == homed + 1 && Time.time <= deadline ? "" : "  ! FAIL"));

                    // Each foe should take the full loss times the return share. For example, a
                    // full loss of 100 with a share of 0.5 expects 50 each, so 49.5 raw passes and
                    // 48.9 fails. Each foe must also be hit exactly once and lose some health.
                    var each = full * Tunables.Of("raven.return-share");
                    Line(string.Format(
                        "  one return across two enemies: full {0:0.##}, expected each {1:0.##}, hit counts {2}/{3}, raw {4}/{5}, health lost on impact {6:0.##}/{7:0.##}",
                        full, each, firstHits, secondHits, firstRaw, secondRaw, first, second)
                        + (full > 0f && firstHits == 1 && secondHits == 1 && Mathf.Abs(firstRaw - each) < 1f
                            && Mathf.Abs(secondRaw - each) < 1f && first > 0f && second > 0f ? "" : "  ! FAIL"));
                }
                finally
                {
                    // These restores run even when the step stops early. Clearing the observer
                    // keeps later returns from writing into these locals.
                    rb.constraints = k;
                    RavenPool.ObserveReturn = null;
                    Gone(near);
                    Gone(far);
                }

                // The first pass tests the normal form and the second the greater one.
                bool[] sets = { false, true };
                for (var set = 0; set < sets.Length; set++)
                {
                    var greater = sets[set];
                    // The greater pass grants both forms. The final check then requires that the
                    // normal form reports as not granted, which the line prints as "superseded".
                    Rows(
                        new Mod(Stat.MaxEitrFlat, 400f) { Form = Form.Flat },
                        new Mod(greater ? Stat.FlockFormGreater : Stat.FlockForm, 1f),
                        new Mod(Stat.FlockForm, greater ? 1f : 0f));
                    yield return new WaitForSecondsRealtime(0.5f);
                    var gem = GemCatalog.Find(greater ? "granted-raven-form-greater" : "granted-raven-form");
                    var grant = GemGrants.Deploy(gem);
                    var icons = IconRegistry.Maybe(GemArt.ItemKey(gem)) != null && IconRegistry.Maybe(GemArt.HexKey(gem)) != null;
                    Line("  flock gem has inventory and board art" + (icons ? "" : "  ! FAIL"));
                    // Eitr is filled after the 400 max-eitr row so flight has something to spend.
                    // The reading here must be higher than the one taken after flight.
                    p.AddEitr(400f);
                    yield return new WaitForSecondsRealtime(0.5f);
                    var eitr = p.GetEitr();
                    // The ground height before flight is printed next to the altitude reached, as
                    // the "height" pair in the summary line.
                    var ground = p.transform.position.y;
                    var before = RavenForm.Forms;
                    var torn = RavenForm.Torn;
                    var victims = new List<Character> { GbFoe(p, 1.5f, 0f) };
                    Calm(victims);
                    yield return new WaitForSecondsRealtime(ArenaBumpsMax);
                    // A victim that was destroyed or never made is skipped, and its health reads
                    // as 0.
                    if (victims.Count > 0 && victims[0])
                    {
                        victims[0].SetMaxHealth(3000f);
                        victims[0].SetHealth(3000f);
                    }
                    var victim = victims.Count > 0 && victims[0] ? victims[0].GetHealth() : 0f;
                    // Stamina starts full so the later drop proves that flight spends it.
                    p.AddStamina(p.GetMaxStamina());
                    var drain = p.GetStamina();
                    // The count for index 38 is kept so the greater pass can require that an
                    // impact look was shown since.
                    var look = RavenLooks.Shown[38];
                    RavenForm.TestSink = RavenForm.TestHold = true;
                    yield return new WaitForSecondsRealtime(0.6f);
                    var flightOn = RavenForm.On;
                    var transformed = RavenForm.Shown(p);
                    // Either attack starting, light or held, means attacks were not locked, and
                    // the line fails.
                    Line("  weapon attacks locked in flight" + (p.StartAttack(null, false) || p.StartAttack(null, true) ? "  ! FAIL" : ""));
                    p.SetMoveDir(p.transform.forward);
                    yield return new WaitForSecondsRealtime(1.5f);
                    if (!greater)
                    {
                        p.SetMoveDir(p.transform.forward);
                        yield return Shot("raven-form-flight", 0.05f);
                    }
                    var height = p.GetEitr();
                    var altitude = p.transform.position.y;
                    // The height above the flight floor must fall in [-0.08, 0.4) m, and stamina
                    // must be lower than at the start.
                    var above = altitude - RavenForm.FlightFloor(p.transform.position);
                    Line(string.Format("  skimming {0:0.00} m above the surface, stamina {1:0.0} -> {2:0.0}", above, drain, p.GetStamina())
                        + (above >= -0.08f && above < 0.4f && p.GetStamina() < drain ? "" : "  ! FAIL"));
                    if (greater)
                    {
                        Line("  flock impact feathers and wings"
                            + (RavenLooks.Shown[38] > look && WaveFx.Resolve("vfx_raven_feathers") && WaveFx.Resolve("sfx_raven_flap")
                                ? "" : "  ! FAIL"));
                        // Using more than max stamina while TestHold still holds jump must end
                        // flight, with "stamina" as the last reason.
                        p.UseStamina(p.GetMaxStamina() + 1f);
                        yield return new WaitForSecondsRealtime(0.4f);
                        Line("  stamina exhaustion ends flight while jump remains held" +
                            (RavenForm.On || RavenForm.LastWhy != "stamina" ? "  ! FAIL" : ""));
                    }
                    // Releasing sink and hold should end flight within the 0.5 s that follows,
                    // which is checked as "off after release".
                    RavenForm.TestSink = false;
                    RavenForm.TestHold = false;
                    yield return new WaitForSecondsRealtime(0.5f);
                    Line(string.Format(
                        "  {0}flock form: deploy {1}, on {2}, others see {3}, eitr {4:0} -> {5:0}, height {6:0.0} -> {7:0.0}, off after release {8} ({9}), torn {10}, superseded {11}",
                        greater ? "greater " : "", grant ?? "ok", flightOn, transformed, eitr, height, ground, altitude, !RavenForm.On,
                        RavenForm.LastWhy, RavenForm.Torn - torn, greater ? PassiveTree.Gems.GemGrants.Granted(Progress.Current.Stats,
                            PassiveTree.Gems.GemCatalog.Find("granted-raven-form")).ToString() : "-")
                        + (flightOn && transformed && height < eitr && !RavenForm.On &&
                            !(greater && PassiveTree.Gems.GemGrants.Granted(Progress.Current.Stats,
                                PassiveTree.Gems.GemCatalog.Find("granted-raven-form")))
                            ? "" : "  ! FAIL"));
                    // The greater form must both raise the torn count and lower the victim's
                    // health by more than 0.01.
                    if (greater)
                        Line(string.Format("  the greater flock tears the enemy under it: torn {0}, health {1:0} -> {2:0}",
                            RavenForm.Torn - torn, victim, victims.Count > 0 && victims[0] ? victims[0].GetHealth() : 0f)
                            + (RavenForm.Torn > torn && victims.Count > 0 && victims[0] && victims[0].GetHealth() < victim - 0.01f ? "" : "  ! FAIL"));
                    Gone(victims);
                }
            }
            finally
            {
                // TestOn goes back to its earlier value, and the hold and sink flags are always
                // cleared, whether the step finishes or stops early.
                RavenPool.TestOn = wasTesting;
                RavenForm.TestHold = RavenForm.TestSink = false;
            }
            // The summary is reached only when the step runs to its end, not when it stops early.
            Summary("ravenreturn", start);
        }

        // The foe's centre put on the raven's return path from `from` to the player, at share u of the way.
        static void Place(Player p, Character c, Vector3 from, float u)
        {
            var off = c.GetCenterPoint() - c.transform.position;
            Move(c, RavenPool.ReturnPoint(from, p, u) - off);
        }

        // How far out the ravens turn for a target `distance` ahead, a nearer one pushed out to `minimum`.
        static float Reach(Vector3 origin, Vector3 facing, float distance, float minimum) =>
            Vector3.ProjectOnPlane(RavenPool.TurnPoint(origin, origin + facing * distance, facing, minimum) - origin, Vector3.up).magnitude;
    }
}
