/*
 * Checks, inside a coroutine, that every aura modifier draws its own ground sign. It first checks
 * the sign registry and the animation sampling, then spawns Skeleton bearers in a grid in front of
 * the player and measures each sign. After that it runs the harder cases: two bearers side by
 * side, two auras on one body, a slope, cloaking, the radius setting, a death and an unload. Each
 * check passes through the local Bad, which counts failures and prints them. The step ends by
 * clearing the arena and printing a summary line.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>Spawns a bearer for every aura mod and checks that each one draws its own ground sign:
        /// size and fit on the ground, two bearers side by side, two auras on one creature, a bearer moved
        /// onto a slope, a cloaked bearer, the aura radius setting, a kill and an unload.</summary>
        private static IEnumerator AuraSignsStep(Player p)
        {
            ErrStart();
            var bad = 0;
            Clear(p);
            p.SetGodMode(true);
            // The forward vector is flattened and normalized, so the grid and every offset below
            // stay horizontal even when the player looks up or down. Side is then the horizontal
            // perpendicular used for grid columns.
            var fwd = ((Component)p).transform.forward;
            fwd.y = 0f;
            fwd.Normalize();
            var side = Vector3.Cross(Vector3.up, fwd);
            var made = new List<Character>();
            var auras = RarityMods.All().Where(m => RarityMods.GroupOf(m.Bit) == RarityMods.ModGroup.Aura).ToList();

            // Counts one failure and prints its description only when the condition is false. The
            // summary at the end reports the count.
            void Bad(bool ok, string what)
            {
                if (!ok)
                {
                    bad++;
                    Line("  FAIL " + what);
                }
            }

            // Every spawned bearer is recorded in made so the unload check at the end can cover
            // it. A failed spawn returns null and is not recorded, so later checks guard for null.
            Character Bearer(Vector3 where, RarityMods.Mod bits)
            {
                var c = SelfTest.Spawn("Skeleton", where);
                if (c != null)
                {
                    RarityMods.Set(c, bits);
                    made.Add(c);
                }
                return c;
            }

            var faces = AuraDecals.Problems();
            Bad(faces.Count == 0, auras.Count + " auras in the registry, without a full sign: "
                + (faces.Count == 0 ? AgNone : string.Join("; ", faces.ToArray())));
            // An unknown aura id must be reported as a problem, so a null result here is a
            // failure.
            Bad(AuraDecals.Problem("no-such-aura") != null, "an aura with no set is found: "
                + AuraDecals.Problem("no-such-aura"));
            AuraDecals.Sample("windcaller", 4f, out var wSpin, out var wAngle, out var wAlpha);
            Bad(Mathf.Abs(wAngle - 180f) < 0.5f && Mathf.Abs(wSpin - 1f) < 0.01f && Mathf.Abs(wAlpha - 0.94f) < 0.01f,
                "windcaller at half its 8 s: 180 degrees, scale 1, opacity 0.94 - " + wAngle + AgComma + wSpin + AgComma + wAlpha);
            // Three quarters of a turn at 4.8 s implies a 6.4 s cycle for heir.
            AuraDecals.Sample("heir", 4.8f, out _, out var hAngle, out _);
            Bad(Mathf.Abs(hAngle - 270f) < 0.5f,
                "heir at three quarters: 270 degrees (a whole turn a cycle) - " + hAngle);
            AuraDecals.Sample("warcaller", 0.648f, out var jSpin, out _, out var jAlpha);
            Bad(Mathf.Abs(jSpin - 1.05f) < 0.01f && jAlpha > 0.99f,
                "warcaller at its strike: scale 1.05, opacity 1 - " + jSpin + AgComma + jAlpha);
            // 3.048 s is 0.648 s plus 2.4 s. The scale must match the earlier sample exactly,
            // which only holds if the warcaller cycle is 2.4 s long.
            AuraDecals.Sample("warcaller", 3.048f, out var rSpin, out _, out _);
            Bad(Mathf.Abs(rSpin - jSpin) < 0.001f, "the cycle repeats");
            var at = ((Component)p).transform.position + fwd * 8f;
            var k = 0;
            var painted = 0;
            var worn = new List<KeyValuePair<Character, string>>();
            foreach (var m in auras)
            {
                // Lays bearers out five per row, 5 m apart. For example, k = 7 gives column 7 % 5
                // - 2 = 0 and row 7 / 5 = 1, so that bearer stands straight ahead, 5 m past at.
                var c = Bearer(at + side * ((k % 5 - 2) * 5f) + fwd * (k / 5 * 5f), m.Bit);
                k++;
                if (c != null)
                {
                    worn.Add(new KeyValuePair<Character, string>(c, m.Id));
                }
            }
            yield return new WaitForSeconds(1.6f);
            foreach (var w in worn)
            {
                var l = AuraDecals.Holder.On(w.Key);
                // A pass needs exactly one sign, and it must carry this aura's own id. Its radius,
                // lift above the ground and fit must all fall inside the stated bounds.
                if (l.Count == 1 && l[0] == w.Value
                    && AuraDecals.Holder.Measure(w.Key, w.Value, out var r, out var lift, out var bend, out var fit)
                    && r >= 0.7f && r <= 3.2f && lift > 0.03f && lift < ArenaBumpsMax && fit < 0.12f)
                {
                    painted++;
                }
                else
                {
                    // The out values from the short-circuited condition are not definitely
                    // assigned here, so the sign is measured again just to report the numbers.
                    AuraDecals.Holder.Measure(w.Key, w.Value, out var rr, out var ll, out _, out var ff);
                    Bad(false, w.Value + " (wears " + ModsOf(w.Key) + "): signs [" + string.Join(",", l.ToArray())
                        + "], radius " + rr + ", lift " + ll + ", fit " + ff);
                }
            }
            Bad(painted == auras.Count, painted + " of " + auras.Count
                + " signs lie under their bearers (one each, small: 0.7-3.2 m, on the ground)");

            var warcaller = Bearer(at - fwd * 4f, RarityMods.Mod.Warcaller);
            var mate = Bearer(at - fwd * 4f + side * 1.5f, RarityMods.Mod.Warcaller);
            // This bearer carries two aura bits at once. The two-ring checks below use it, and so
            // do the cloak checks.
            var twoRings = Bearer(at - fwd * 9f, RarityMods.Mod.Curser | RarityMods.Mod.Warcaller);
            yield return new WaitForSeconds(ArenaFlat);
            Bad(warcaller != null && mate != null
                && AuraDecals.Holder.On(warcaller).Count == 1 && AuraDecals.Holder.On(mate).Count == 1,
                "two bearers side by side: a sign each");

            // Two rings on one creature.
            if (twoRings != null)
            {
                var l = AuraDecals.Holder.On(twoRings);
                AuraDecals.Holder.Measure(twoRings, "warcaller", out var cw, out _, out _, out _);
                AuraDecals.Holder.Measure(twoRings, "curser", out var cc, out _, out _, out _);
                // Min and max sort the two radii regardless of which aura is larger. The ratio
                // must exceed 1.4 so that one ring clearly encloses the other instead of
                // overlapping it.
                var rw = Mathf.Min(cw, cc);
                var rc = Mathf.Max(cw, cc);
                Bad(l.Count == 2 && rw > 0f && rc / rw > 1.4f,
                    "two auras on one creature: two signs, one ringing the other - ["
                    + string.Join(",", l.ToArray()) + "], radii " + rw + " and " + rc);
                // Setting the mods replaces the whole bit set. Passing only Curser therefore
                // removes Warcaller, and the next Set restores both.
                RarityMods.Set(twoRings, RarityMods.Mod.Curser);
                yield return new WaitForSeconds(1.4f);
                l = AuraDecals.Holder.On(twoRings);
                Bad(l.Count == 1 && l[0] == "curser", "Warcaller taken off: only curser is left - ["
                    + string.Join(",", l.ToArray()) + "]");
                RarityMods.Set(twoRings, RarityMods.Mod.Curser | RarityMods.Mod.Warcaller);
                yield return new WaitForSeconds(ArenaFlat);
                Bad(AuraDecals.Holder.On(twoRings).Count == 2, "and put back: two signs again");
            }

            // The steepest dry ground around the arena: the sign must follow its bearer and bend by the ground.
            if (warcaller != null)
            {
                var spot = warcaller.transform.position;
                var slope = 0f;
                // Samples 48 points in a rough spiral: the angle steps 0.61 rad, and the distance
                // cycles through 6, 10.5 and so on up to 37.5 m. It keeps the point whose height
                // changes most over 3 m eastward.
                for (var i = 0; i < 48; i++)
                {
                    var angle = i * 0.61f;
                    var dist = 6f + i % 8 * 4.5f;
                    var probe = at + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * dist;
                    if (ZoneSystem.instance.GetGroundHeight(probe, out var h0)
                        && ZoneSystem.instance.GetGroundHeight(probe + Vector3.right * 3f, out var h3)
                        && !(h0 < ZoneSystem.instance.m_waterLevel + 0.5f) && Mathf.Abs(h3 - h0) > slope)
                    {
                        slope = Mathf.Abs(h3 - h0);
                        // The new spot sits midway along the 3 m probe and above the higher of the
                        // two heights, so the bearer does not start inside the slope.
                        spot = new Vector3(probe.x + 1.5f, Mathf.Max(h0, h3) + ArenaBumpsMax, probe.z);
                    }
                }
                warcaller.transform.position = spot;
                var body = warcaller.GetComponent<Rigidbody>();
                if (body != null)
                {
                    // The rigidbody position is set too, so the physics body follows the transform
                    // move.
                    body.position = spot;
                }
                yield return new WaitForSeconds(1.5f);
                var measured = AuraDecals.Holder.Measure(warcaller, "warcaller", out _, out var lift, out var bend, out var gap);
                Bad(measured && gap < 0.15f && lift > 0.03f && lift < 0.35f,
                    "moved to a slope of " + slope.ToString("0.00") + " m over 3 m: the sign went with it and bends by the ground (bend "
                    + bend.ToString("0.00") + " m, worst gap to the ground " + gap.ToString("0.000") + " m, lift " + lift.ToString("0.00") + ")");

                var deepest = 0f;
                var worstGap = 0f;
                var frames = 0;
                // Slides the bearer across the slope in 40 steps of 0.15 m, from 3 m west to 2.85
                // m east, with one frame per step. This tests that the sign keeps up with motion
                // rather than only settling after a wait.
                for (var step = 0; step < 40; step++)
                {
                    var pos = spot + Vector3.right * (-3f + step * 0.15f);
                    if (ZoneSystem.instance.GetGroundHeight(pos, out var ground))
                    {
                        // Each step snaps the bearer 0.05 m above the ground, so any sinking
                        // measured belongs to the sign and not to the bearer.
                        pos.y = ground + 0.05f;
                    }
                    warcaller.transform.position = pos;
                    if (body != null)
                    {
                        body.position = pos;
                    }
                    yield return null;
                    var sunk = AuraDecals.Holder.Sunk(warcaller, "warcaller");
                    // A frame counts only when the sign can be measured and the sunk depth is a
                    // number. At least 35 of the 40 frames must count.
                    if (AuraDecals.Holder.Measure(warcaller, "warcaller", out _, out _, out _, out var stepGap) && !float.IsNaN(sunk))
                    {
                        deepest = Mathf.Max(deepest, sunk);
                        worstGap = Mathf.Max(worstGap, stepGap);
                        frames++;
                    }
                }
                Bad(frames >= 35 && deepest < 0.03f && worstGap < 0.2f,
                    string.Format("run over the slope, {0} frames at 9 m/s: the sign never sinks (deepest {1:0.000} m under the ground, worst gap {2:0.000} m)",
                    frames, deepest, worstGap));
            }

            // A cloaked bearer hides its signs.
            if (twoRings != null)
            {
                // Adding the bearer to the Cloaked set is what marks it unseen. Removing it below
                // must bring both signs back.
                RarityMods3.Cloaked.Add(twoRings);
                yield return new WaitForSeconds(0.8f);
                Bad(!AuraDecals.Holder.Drawn(twoRings, "curser") && !AuraDecals.Holder.Drawn(twoRings, "warcaller"),
                    "unseen: its aura signs are hidden");
                RarityMods3.Cloaked.Remove(twoRings);
                yield return new WaitForSeconds(0.8f);
                Bad(AuraDecals.Holder.Drawn(twoRings, "curser") && AuraDecals.Holder.Drawn(twoRings, "warcaller"),
                    "seen again: the signs are back");
            }

            // The aura radius setting: Reeking's cloud circle follows it.
            var radiusWas = Plugin.EnemyAuraRadius.Value;
            var reek = Bearer(at - fwd * 13f, RarityMods.Mod.Reeking);
            Plugin.EnemyAuraRadius.Value = false;
            yield return new WaitForSeconds(ArenaFlat);
            // The off state is judged by the absence of any ground telegraph owned by the Reeking
            // bearer. The on state below is judged by its presence.
            var hiddenWhenOff = !GroundTelegraph.All.Any(g => g != null && g.Owner == reek);
            Plugin.EnemyAuraRadius.Value = true;
            yield return new WaitForSeconds(ArenaFlat);
            var drawnWhenOn = GroundTelegraph.All.Any(g => g != null && g.Owner == reek);
            Plugin.EnemyAuraRadius.Value = radiusWas;
            // The check also requires the setting to have a description and to default to false.
            Bad(Plugin.EnemyAuraRadius.Description != null && !(bool)Plugin.EnemyAuraRadius.DefaultValue
                && hiddenWhenOff && drawnWhenOn,
                "aura radius: off by default (" + Plugin.EnemyAuraRadius.DefaultValue + "), Reeking's cloud circle hidden when off ("
                + hiddenWhenOff + "), drawn when on (" + drawnWhenOn + ")");

            if (mate != null)
            {
                var hit = new HitData();
                // The damage is large enough to kill the mate outright. A destroyed object
                // compares equal to null in Unity, so a null mate also passes.
                hit.m_damage.m_damage = 99999f;
                hit.m_point = mate.transform.position;
                mate.Damage(hit);
                yield return new WaitForSeconds(ArenaFlat);
                Bad(mate == null || AuraDecals.Holder.On(mate).Count == 0, "the bearer died: its sign is gone");
            }

            // The world count and the number of bearers with signs are both taken before
            // unloading. The check then requires the count to drop by at least one per such
            // bearer.
            var livingBefore = AuraDecals.Holder.Living;
            var withSigns = made.Count(c => c != null && AuraDecals.Holder.On(c).Count > 0);
            foreach (var c in made)
            {
                if (c != null)
                {
                    Gone4(c);
                }
            }
            yield return new WaitForSeconds(1f);
            // Any tracked bearer still alive with a sign after the unload counts as left, which
            // fails the check.
            var left = made.Count(c => c != null && AuraDecals.Holder.On(c).Count > 0);
            Bad(left == 0 && !(AuraDecals.Holder.Living > livingBefore - withSigns),
                "bearers unloaded: their signs are gone (" + withSigns + " bearers with signs, " + left
                + " left; signs in the world " + livingBefore + " -> " + AuraDecals.Holder.Living + ")");
            // The arena is cleared again so later steps start without these bearers. The error
            // count since ErrStart is printed last.
            Clear(p);
            Line("  aurasigns: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
