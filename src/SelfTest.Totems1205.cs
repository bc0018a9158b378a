/*
 * Runs a coroutine self-test of the Totemic modifier in the arena. It pins the totem distance
 * knobs to test values, has a stationary Totemic greydwarf raise and shed its totem ring six
 * times, and checks the count, range and spread of the measured distances. A second greydwarf is
 * then spawned with the modifier, made to chase the player beyond its ground, moved outside that
 * ground, and finally has every totem broken to see it chase freely. The finally block always
 * clears the knob overrides and destroys leftover totems and spawned mobs before a one-line
 * verdict is logged.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>Totemic greydwarf: six rounds of totems are raised and their distances checked against the
        /// near/far knobs, then a walking one is held to its ground, walks back when put outside it, and is
        /// free to chase once every totem is broken.</summary>
        private static IEnumerator Totems1205Step(Player p)
        {
            // acBad is zeroed so the verdict at the end counts only failed checks from this test.
            ErrStart(); acBad = 0; yield return ToArena(p);
            p.SetGodMode(true);
            var props = new List<GameObject>();
            var near = ModifierTuning.TotemNear;
            var far = ModifierTuning.TotemFar;
            var stray = ModifierTuning.TotemStray;
            // Test values override the tuned knobs until the finally block sets them back to null;
            // the checks below assume these same 7 m and ArenaRadius bounds, so both places must
            // change together.
            near.TestValue = 7f;
            far.TestValue = ArenaRadius;
            stray.TestValue = 10f;
            try
            {
                // The player's facing is flattened onto the ground plane so the raiser stands 6 m
                // straight ahead and faces back toward the player.
                var zp = p.transform.forward; zp.y = 0f; zp.Normalize();
                var spot = p.transform.position + zp * 6f;
                var raiser = TgMob(props, "Greydwarf", spot, -zp, RarityMods.Mod.Totemic);
                Ac(raiser != null, "a Totemic greydwarf to raise totems from");
                // A yield break inside the try still runs the finally block, so the knobs are
                // reset and anything spawned is cleaned up.
                if (raiser == null) { yield break; }
                yield return W(.5f);
                // Six rounds: raise the circle, measure every totem from the raiser's feet, take the shell off again.
                var firstRound = new List<float>();
                for (int round = 0; round < 6; round++)
                {
                    RarityMods3.RaiseTotems(raiser);
                    yield return W(ArenaBumpsMax);
                    foreach (var o in RarityMods3.Totem.All)
                    {
                        // Only totems tied to this raiser's ZDOID are measured, so stray totems
                        // from other mobs don't skew the distances.
                        if (o != null && o.Of == raiser.GetZDOID())
                        {
                            firstRound.Add(Utils.DistanceXZ(o.transform.position, raiser.transform.position));
                        }
                    }
                    RarityMods3.Unshield(raiser); // so the next round goes up clean
                    yield return W(.4f);
                }
                float lo = 7f;
                float hi = ArenaRadius;
                // If ArenaRadius were 25, the third would be 6 m, so near means 13.2 m or less and
                // far means 18.8 m or more, each band including the 0.2 m slack.
                float third = (hi - lo) / 3f;
                // sort() puts each into one of the three thirds (near, between, far) of
                // that, at least one close and one far.
                int nearCount = firstRound.Count(d => d <= lo + third + .2f);
                int farCount = firstRound.Count(d => d >= hi - third - .2f);
                // Twelve over six rounds means an average of at least two totems per round.
                Ac(firstRound.Count >= 12, "totems raised over six rounds: " + firstRound.Count);
                // With lo at 7 the floor is 3.7 m, and the ceiling allows 4.5 m past the arena
                // radius. The Count guard keeps Min and Max from throwing on an empty list.
                Ac(firstRound.Count > 0 && firstRound.Min() >= lo * .6f - .5f && firstRound.Max() <= hi + 4.5f,
                    string.Format("each within the nearest and the farthest: {0:0.0}..{1:0.0} m (knobs {2:0}..{3:0})",
                        firstRound.Count > 0 ? firstRound.Min() : 0f, firstRound.Count > 0 ? firstRound.Max() : 0f, lo, hi));
                Ac(nearCount > 0 && farCount > 0, string.Format("some stand close and some far: {0} in the near third, {1} in the far third, of {2}", nearCount, farCount, firstRound.Count));
                Ac(firstRound.Count > 0 && firstRound.Max() - firstRound.Min() >= 6f,
                    string.Format("the distances spread: {0:0.0} m between the nearest and the farthest", firstRound.Count > 0 ? firstRound.Max() - firstRound.Min() : 0f));
                if (raiser.m_nview != null && raiser.m_nview.IsValid()) { ZNetScene.instance.Destroy(raiser.gameObject); }
                yield return W(ArenaBumpsMax);

                // A walking one: inside its ground it fights, outside it walks back to its totems.
                var fx = RcSpawn("Greydwarf", spot, p.transform.position - spot);
                Ac(fx != null, "a walking Totemic greydwarf");
                if (fx == null) { yield break; }
                props.Add(fx.gameObject);
                fx.SetLevel(2);
                CreatureRarity.Set(fx, ItemRarity.Rare);
                RarityMods.Set(fx, RarityMods.Mod.Totemic);
                var ai = fx.GetBaseAI() as MonsterAI;
                var zdo = fx.m_nview.GetZDO();
                // The shell is read as a bool stored on the creature's ZDO under this hashed key.
                int shieldKey = "pt.m3.shield".GetStableHashCode();
                // Polls every 0.25 s for at most 7.5 s, re-aiming the AI at the player each time,
                // until the shell flag is set and at least one totem exists.
                for (int i = 0; i < 30 && (!zdo.GetBool(shieldKey, false) || RarityMods3.TotemsOf(fx) <= 0); i++)
                {
                    if (ai != null) ai.m_targetCreature = p;
                    yield return W(.25f);
                }
                Ac(zdo.GetBool(shieldKey, false) && !(RarityMods3.TotemsOf(fx) < 2), "it raises its totems and its shell when it sees the player: " + RarityMods3.TotemsOf(fx));
                Vector3 middle;
                float ground;
                // TotemGround yields the ring's centre and radius. Without a ground the rest
                // cannot be measured, so the test stops.
                if (!RarityMods3.TotemGround(fx, out middle, out ground))
                {
                    Ac(false, "its totems mark out a ground");
                    yield break;
                }
                Ac(!RarityMods3.Returning.ContainsKey(fx), "inside its ground it fights as ever (not walking back)");
                Vector3 away = fx.transform.position - middle; away.y = 0f;
                // A mob standing within 1 m of the centre gives no usable direction, so the
                // player's flattened forward is used instead of normalizing a near-zero vector.
                if (away.sqrMagnitude < 1f) { away = zp; }
                away.Normalize();
                // The player is placed 14 m past the ground's edge so a plain chase would carry
                // the mob out.
                Move(p, middle + away * (ground + 14f));
                float farthest = 0f;
                bool returning = false;
                for (float t = 0f; t < GbClear; t += .25f)
                {
                    if (ai != null) ai.m_targetCreature = p;
                    yield return W(.25f);
                    if (fx == null || fx.IsDead()) { break; }
                    farthest = Mathf.Max(farthest, Utils.DistanceXZ(fx.transform.position, middle));
                    // Returning is OR-ed across ticks, so seeing it once during the chase already
                    // satisfies the later check.
                    returning |= RarityMods3.Returning.ContainsKey(fx);
                }
                // Allows 3 m of overshoot beyond the ground radius.
                Ac(farthest <= ground + 3f, string.Format("chasing a player beyond its ground it goes no further than its edge: {0:0.0} m from the totems' middle (ground {1:0.0} m)", farthest, ground));

                // Put it outside its ground: it has to walk back toward the totems.
                Vector3 outside = middle + away * (ground + 8f);
                float height;
                // The spot is lifted onto solid ground plus 0.1 m so the mob isn't placed inside
                // the terrain.
                if (ZoneSystem.instance.GetSolidHeight(outside, out height, 1000)) { outside.y = height + .1f; }
                fx.transform.position = outside;
                // The Rigidbody is moved as well, so the physics body matches the new transform.
                if (fx.m_body != null) { fx.m_body.position = outside; }
                float startDist = Utils.DistanceXZ(fx.transform.position, middle);
                yield return W(.6f);
                returning |= RarityMods3.Returning.ContainsKey(fx);
                Ac(returning, "past its ground it is walking back to its totems");
                yield return W(5f);
                float backDist = Utils.DistanceXZ(fx.transform.position, middle);
                // With a 12 m ground the start is 20 m out, so after 5 s the mob must be nearer
                // than 16 m.
                Ac(backDist < startDist - 4f, string.Format("and comes back toward them: {0:0.0} -> {1:0.0} m from the middle", startDist, backDist));

                // Break every totem: the shell comes off and nothing holds it any more.
                foreach (var o in RarityMods3.Totem.All.ToArray())
                {
                    if (o == null || o.Of != fx.GetZDOID()) { continue; }
                    // A 99999 blunt hit credited to the player is applied through the totem's
                    // Destructible component to break it.
                    var hit = new HitData { m_point = o.transform.position, m_dir = Vector3.down };
                    hit.m_damage.m_blunt = 99999f;
                    hit.SetAttacker(p);
                    o.GetComponent<Destructible>().Damage(hit);
                }
                yield return W(1f);
                // After a second, the totem count, shell flag and Returning entry must all be
                // cleared.
                Ac(RarityMods3.TotemsOf(fx) == 0 && !zdo.GetBool(shieldKey, false) && !RarityMods3.Returning.ContainsKey(fx), "all broken: the shell is off and nothing holds it");
                float chased = 0f;
                for (float t = 0f; t < 10f; t += .25f)
                {
                    if (ai != null) ai.m_targetCreature = p;
                    yield return W(.25f);
                    if (fx == null) { break; }
                    chased = Mathf.Max(chased, Utils.DistanceXZ(fx.transform.position, middle));
                }
                // Over 10 s of chasing, the mob must get more than 1 m past the old ground radius
                // at least once.
                Ac(chased > ground + 1f, string.Format("free again, it chases the player past where its ground was: {0:0.0} m (ground was {1:0.0} m)", chased, ground));
            }
            finally
            {
                // Runs on every exit from the try, including the early yield breaks, so tuned
                // values come back for normal play.
                near.TestValue = null; far.TestValue = null; stray.TestValue = null;
                foreach (var o in RarityMods3.Totem.All.ToArray())
                {
                    if (o != null)
                    {
                        var view = o.GetComponent<ZNetView>();
                        // Ownership is claimed before each remaining totem is destroyed, whichever
                        // mob raised it.
                        if (view != null && view.IsValid()) { view.ClaimOwnership(); ZNetScene.instance.Destroy(o.gameObject); }
                    }
                }
                foreach (var o in props)
                {
                    if (o != null)
                    {
                        var w = o.GetComponent<ZNetView>();
                        if (w != null && w.IsValid()) ZNetScene.instance.Destroy(o);
                    }
                }
                // The verdict reports OK or the number of failed checks, followed by whatever
                // ErrStop returns for errors since ErrStart; in the finally it is logged on the
                // early exits too.
                Line("  totems1205: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
            }
        }
    }
}
