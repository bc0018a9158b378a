/*
 * A coroutine self-test for how creature rarity modifiers are split into a common group and three
 * limited groups (shell, aura, summon), and for the limits on those groups per enemy and around an
 * enemy. It first checks the modifier catalogue and the limit knobs against hand-written
 * expectations. It then runs a series of spawned scenarios in front of the player: bulk draws on
 * one creature, a pack, the edge of the radius, repeated syncing, forced sets, and leader escorts.
 * Each scenario ends with PlantSaturation and a yield before the next one starts. Every check
 * passes bad by reference, and the final line reports OK only if bad stays zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

using Jotunn.Managers;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Returns IEnumerator&lt;object&gt; so the caller can step it as a coroutine; each yield
        /// return W(...) splits the scenarios into frames.
        /// </summary>
        private static IEnumerator<object> SelfTestModGroups(Player p)
        {
            // Paired with ErrStop on the last line, whose result is printed as the error tally for
            // this run.
            ErrStart();
            int bad = 0;
            var made = new List<GameObject>();
            Clear(p);
            // Spawned creatures are hostile, so god mode keeps the player alive through the whole
            // run.
            p.SetGodMode(true);

            // Forward is flattened and renormalised so spawn offsets stay horizontal; in Unity,
            // Cross(up, forward) then gives the horizontal right vector.
            var fwd = p.transform.forward;
            fwd.y = 0f;
            fwd.Normalize();
            var right = Vector3.Cross(Vector3.up, fwd);
            var spot = p.transform.position;

            // The current ModsOff value is saved so it can be written back after each scenario.
            string solo = CreatureRarity.ModsOff.Value;
            // The three nearby limits, which are raised to 99 for the first draw and cleared back
            // to null afterwards.
            string[] circleKnobs =
            {
                "modgroup.shell.near", "modgroup.aura.near", "modgroup.summon.near"
            };

            // The modifier file, group by group, the way the owner listed it
            var all = RarityMods.All();
            // The group counts are 24 common, 5 shell, 10 aura and 7 summon, which add up to the
            // 46 checked below.
            var listed = new Dictionary<RarityMods.ModGroup, string>
            {
                [RarityMods.ModGroup.Common] =
                    "swift furious armored hardy burning chilling shocking venomous greedy keen steadfast " +
                    "piercing unbreakable headsman critical backstabber quickened charger blink leaper volley " +
                    "ricochet sunderer glutton",
                [RarityMods.ModGroup.Shell] =
                    "warded mirror magmatic totemic unseen",
                [RarityMods.ModGroup.Aura] =
                    "reeking bound deathward curser warcaller windcaller bloodcaller stonecaller souleater heir",
                [RarityMods.ModGroup.Summon] =
                    "leader splitting rootcaller runecarver rotten blast detonating",
            };
            // Checks the catalogue size on its own, so an extra modifier in any group is caught
            // even if the group lists still match.
            Bad(all.Count == 46, "46 modifiers: " + all.Count, ref bad);

            foreach (var kv in listed)
            {
                // Both sides are sorted, so list order does not matter; SequenceEqual still fails
                // on a missing, extra or duplicated id.
                var wanted = kv.Value.Split(' ').OrderBy(s => s).ToArray();
                var got = all.Where(m => RarityMods.GroupOf(m.Bit) == kv.Key)
                             .Select(m => m.Id).OrderBy(s => s).ToArray();
                Bad(wanted.SequenceEqual(got), $"{kv.Key}: {got.Length} modifiers as the owner listed", ref bad);
            }

            // Knobs on a single enemy: 1, 2 and 3 of a kind
            Bad(Tune("modgroup.shell.one") == 1 && Tune("modgroup.aura.one") == 2 &&
                Tune("modgroup.summon.one") == 3,
                "knobs on one enemy: 1 shell, 2 auras, 3 summons", ref bad);
            // These nearby limits set the pack bounds checked later, together with the per-enemy
            // limits above.
            Bad(Tune("modgroup.shell.near") == 3 && Tune("modgroup.aura.near") == 2 &&
                Tune("modgroup.summon.near") == 2,
                "knobs nearby: 3 shells, 2 auras, 2 summons", ref bad);

            // The tunables are all there, named like the owner's config
            Bad(Mathf.Approximately(Tunables.Of("modgroup.radius"), SweepRadius),
                "knob radius: " + Tunables.Of("modgroup.radius"), ref bad);
            // The Halls escort must both equal 2 and be backed by a config entry.
            Bad(Mathf.Approximately(ModifierTuning.LeadCountHalls.Value, 2f) &&
                ModifierTuning.LeadCountHalls.Entry != null,
                "knob Halls escort: " + ModifierTuning.LeadCountHalls.Value, ref bad);

            // Keeps every group except Common, which leaves the three limited groups used to index
            // inPack.
            var solos = listed.Keys.Where(g => g != RarityMods.ModGroup.Common).ToArray();
            // Twelve common ids that are given alongside the limited ones, so a common is always
            // available when a limited group is full.
            var commons = new[]
            {
                "swift", "furious", "hardy", "keen", "steadfast", "unbreakable",
                "armored", "greedy", "piercing", "headsman", "critical", "backstabber"
            };

            // Eight drawn with the nearby limits out of the way
            Vector3 p1 = spot + fwd * 14f;
            PlantSaturation(p1, 70f);
            yield return W(0.4f);

            // With the nearby limits at 99, only the per-enemy limits (1, 2 and 3) can stop a draw
            // in this scenario.
            foreach (var lk in circleKnobs)
                Tunables.TestSet(lk, 99f);
            Character m1 = Spawn(p1, ref bad);
            if (m1 != null)
            {
                // Supplies all 22 limited ids plus the 12 commons, 34 in all, to weight the draws
                // toward the limited groups.
                Give(listed[RarityMods.ModGroup.Shell].Split(' ').Concat(listed[RarityMods.ModGroup.Aura].Split(' '))
                                                      .Concat(listed[RarityMods.ModGroup.Summon].Split(' '))
                                                      .Concat(commons));

                // The per-group values keep the maximum seen across rounds, so a single round over
                // a limit shows up in the result.
                int shells = 0, auras = 0, summons = 0, wrong = 0, awhile = 0;
                for (int i = 0; i < 60; i++)
                {
                    // Resetting to None before each Fill makes each of the 60 rounds an
                    // independent draw of 8.
                    RarityMods.Set(m1, RarityMods.Mod.None);
                    RarityMods.Fill(m1, 8);
                    var ofThis = RarityMods.Stored(m1);
                    shells = Mathf.Max(shells, Cnt(ofThis, RarityMods.ModGroup.Shell));
                    auras  = Mathf.Max(auras,  Cnt(ofThis, RarityMods.ModGroup.Aura));
                    summons= Mathf.Max(summons,Cnt(ofThis, RarityMods.ModGroup.Summon));
                    if (Count(ofThis) != 8)
                        wrong++;
                    // A round counts as heavy when at least 5 of its 8 modifiers come from limited
                    // groups.
                    if (Cnt(ofThis, RarityMods.ModGroup.Shell) + Cnt(ofThis, RarityMods.ModGroup.Aura) +
                        Cnt(ofThis, RarityMods.ModGroup.Summon) >= 5)
                        awhile++;
                }
                Line($"  drawn 60x8 with the nearby limits out of the way: most on one enemy shells {shells}, " +
                     $"auras {auras}, summons {summons}; rolls heavy in limited groups {awhile}");
                // The shell and aura maxima must equal their limits exactly, which proves each
                // limit was reached; summons only need to stay at or below 3.
                Bad(shells == 1 && auras == 2 && summons <= 3, "per-enemy limits hold under draws heavy in the limited groups", ref bad);
                // Guards against a pass with no pressure at all: summons must have reached 2 and
                // at least one round must have been heavy.
                Bad(summons >= 2 && awhile > 0, "and the limits did have something to stop", ref bad);
                // A blocked limited pick must be replaced, so every round must still hold 8
                // modifiers.
                Bad(wrong == 0, "a common one took the slot: always 8 modifiers", ref bad);
            }
            else Bad(false, "no creature to draw on", ref bad);

            // Puts back the saved ModsOff value and clears the raised knobs before the pack
            // scenario runs under the normal limits.
            CreatureRarity.ModsOff.Value = solo;
            foreach (var cl in circleKnobs)
                Tunables.TestSet(cl, null);
            Gone4(m1);

            yield return W(0.4f);

            // A pack of enemies drawn one after another holds the nearby limits
            PlantSaturation(p1, 70f);
            yield return W(0.4f);

            // The count of 30 matches the pack size required by the check below.
            var solitary = Spawn3(p1, 30, 14f, ref bad);
            yield return W(0.2f);
            {
                // Sized 4 so it can be indexed directly by the group enum's value.
                var inPack = new int[4];
                var allThree = 0;
                var eight = 0;
                foreach (var ch in solitary)
                {
                    var inThis = RarityMods.Stored(ch);
                    foreach (var g in solos)
                        inPack[(int)g] += Cnt(inThis, g);
                    if (CreatureStars.Of(ch) == 3)
                        allThree++;
                    // The number of stored modifiers must equal what RarityRoll.ModsFor gives for
                    // the creature's star count.
                    if (Count(inThis) == RarityRoll.ModsFor(CreatureStars.Of(ch)))
                        eight++;
                }
                Line($"  pack of {solitary.Count} within 28 m: shells {inPack[(int)RarityMods.ModGroup.Shell]}, " +
                     $"auras {inPack[(int)RarityMods.ModGroup.Aura]}, summons {inPack[(int)RarityMods.ModGroup.Summon]}");
                Bad(solitary.Count == 30 && allThree == solitary.Count, "every one of the pack has three stars: " + allThree, ref bad);
                Bad(eight == solitary.Count, "every one keeps one modifier per star: " + eight, ref bad);
                // The bounds are the nearby limit minus one plus the per-enemy limit: shells
                // 2+1=3, auras 1+2=3, summons 1+3=4.
                Bad(inPack[(int)RarityMods.ModGroup.Shell] <= 3 && inPack[(int)RarityMods.ModGroup.Aura] <= 3 &&
                    inPack[(int)RarityMods.ModGroup.Summon] <= 4,
                    "the pack holds the nearby limits: no enemy draws a group already at its limit around it, " +
                    "its own limit included (shells 3, auras 3, summons 4 at most)", ref bad);
                // Stops the limits from passing trivially by never drawing an aura or summon at
                // all.
                Bad(inPack[(int)RarityMods.ModGroup.Aura] + inPack[(int)RarityMods.ModGroup.Summon] > 0,
                    "the limited groups still appear", ref bad);
            }

            PlantSaturation(p1, 70f);
            yield return W(0.4f);

            // The radius holds
            {
                var spot2 = spot + fwd * 8f;
                var other = Spawn(spot2, ref bad);
                if (other != null)
                {
                    // Two auras put this creature at the nearby aura limit of 2 once the knobs are
                    // restored.
                    RarityMods.Set(other, RarityMods.Mod.Swift | RarityMods.Mod.Warcaller | RarityMods.Mod.Windcaller);
                    // Placed at 38 m and 42 m, on either side of the radius checked against
                    // SweepRadius; the printed distances show the real spacing.
                    var outer  = Spawn(spot2 + right * 38f, ref bad);
                    var beyond = Spawn(spot2 + right * 42f, ref bad);
                    if (outer != null && beyond != null)
                    {
                        Line($"  edge of the radius: tester A {Vector3.Distance(outer.transform.position, other.transform.position):0.0} m, " +
                             $"tester B {Vector3.Distance(beyond.transform.position, other.transform.position):0.0} m");

                        // The pool is the 10 auras plus three commons, so outer can only avoid an
                        // aura by taking a common.
                        Give(listed[RarityMods.ModGroup.Aura].Split(' ').Concat(new[] {"swift", "furious", "hardy"}));
                        // The limit: no group left around an enemy already at it
                        int overLimit = 0, common = 0, near = 0, none = 0;
                        for (int i = 0; i < 60; i++)
                        {
                            RarityMods.Set(outer, RarityMods.Mod.None);
                            RarityMods.Fill(outer, 1);
                            var o = RarityMods.Stored(outer);
                            // A draw with no aura counts as common only if it also produced
                            // exactly one modifier; none counts every draw whose count is not one.
                            if (Cnt(o, RarityMods.ModGroup.Aura) > 0) overLimit++;
                            else if (Count(o) == 1)               common++;
                            if (Count(o) != 1)                    none++;

                            RarityMods.Set(beyond, RarityMods.Mod.None);
                            RarityMods.Fill(beyond, 1);
                            if (Cnt(RarityMods.Stored(beyond), RarityMods.ModGroup.Aura) > 0) near++;
                        }
                        CreatureRarity.ModsOff.Value = solo;
                        Line($"  of 60 draws: inside the radius auras {overLimit}, commons {common}; beyond it auras {near}");
                        // Just inside the radius, all 60 draws must be a single common and never
                        // an aura.
                        Bad(overLimit == 0 && common == 60 && none == 0,
                            "just inside: over the limit, replaced by a common one, the count kept", ref bad);
                        // More than half of the 60 draws beyond the radius must be auras, which
                        // shows the nearby limit stops at the radius.
                        Bad(near > 30, "just beyond: the limit does not reach", ref bad);
                    }
                    else Bad(false, "no creatures at the edge", ref bad);
                }
                else Bad(false, "no saturated creature", ref bad);
                PlantSaturation(spot2, 70f);
                yield return W(0.4f);
            }

            // Repeated drawing keeps the outcome
            {
                var spot3 = spot + fwd * 8f + right * 6f;
                var keep = Spawn(spot3, ref bad);
                if (keep != null)
                {
                    yield return W(0.2f);
                    var again = RarityMods.Stored(keep);
                    // The creature rolled alone, so it should carry 3 modifiers; that value
                    // becomes the reference for every later check.
                    Bad(Count(again) == 3, "rolled on its own: " + again, ref bad);

                    // No neighbour appearing or dying changes it
                    var now = Spawn3(spot3 + fwd * 6f, 8, 3f, ref bad);
                    yield return W(ArenaFlat);
                    Bad(RarityMods.Stored(keep) == again, "neighbours appearing change nothing: " + RarityMods.Stored(keep), ref bad);
                    foreach (var ch in now)
                        RarityMods.Set(ch, RarityMods.Mod.Swift | RarityMods.Mod.Furious | RarityMods.Mod.Hardy);
                    yield return W(0.1f);
                    foreach (var ch in now)
                        TgKill(ch, p);
                    yield return W(1.5f);
                    Bad(RarityMods.Stored(keep) == again, "neighbours dying change nothing: " + RarityMods.Stored(keep), ref bad);

                    for (int i = 0; i < 5; i++) { RarityRoll.Sync(keep); yield return W(0.1f); }
                    Bad(RarityMods.Stored(keep) == again, "repeated sync changes nothing", ref bad);

                    // Makes another peer id own the ZDO, then reads it raw before and after Sync,
                    // so any write by a non-owner would show.
                    var zdo = keep.m_nview.GetZDO();
                    var kept = RarityMods.Read(zdo);
                    zdo.SetOwner(999);
                    RarityRoll.Sync(keep);
                    Bad(RarityMods.Read(zdo) == kept, "a client that does not own the creature does not roll", ref bad);
                    // Ownership is taken back so the rest of the test and the cleanup act on a
                    // creature this peer owns.
                    keep.m_nview.ClaimOwnership();
                    now = null;
                }
                else Bad(false, "no creature to keep", ref bad);
                PlantSaturation(spot3, 70f);
                yield return W(0.4f);
            }

            // A forced set is kept past the limits
            {
                var spot4 = spot + fwd * 8f;
                var a    = Spawn(spot4, ref bad);
                var near = Spawn(spot4 + right * 3f, ref bad);
                if (a != null && near != null)
                {
                    // a holds two auras, so near would be over both the nearby limit and the
                    // per-enemy aura limit of 2.
                    RarityMods.Set(a, RarityMods.Mod.Swift | RarityMods.Mod.Warcaller | RarityMods.Mod.Windcaller);
                    var was = RarityMods.Mod.Reeking | RarityMods.Mod.Bloodcaller | RarityMods.Mod.Stonecaller;
                    RarityMods.Set(near, was);
                    yield return W(ArenaFlat);
                    // Passes only if the three auras set directly survive the yield, meaning Set
                    // is not trimmed by either limit.
                    Bad(RarityMods.Stored(near) == was, "RarityMods.Set keeps three auras past both limits: " + RarityMods.Stored(near), ref bad);
                }
                else Bad(false, "no creatures to force", ref bad);
                PlantSaturation(spot4, 70f);
                yield return W(0.4f);
            }

            // Leaders keep an escort, a Halls one its own count
            {
                var spot5 = spot + fwd * 8f;
                var vault = Spawn(spot5 - right * 4f, ref bad);
                var halls = Spawn(spot5 + right * 4f, ref bad);
                if (vault != null && halls != null)
                {
                    // Only the halls creature gets this run key, which the check below expects to
                    // switch it to the Halls escort count.
                    halls.m_nview.GetZDO().Set("pt.halls.run", "modgroups");
                    RarityMods.Set(vault, RarityMods.Mod.Swift | RarityMods.Mod.Hardy | RarityMods.Mod.Leader);
                    RarityMods.Set(halls, RarityMods.Mod.Swift | RarityMods.Mod.Hardy | RarityMods.Mod.Leader);

                    // Knob values are rounded to whole minion counts, so a Halls value of 2.0
                    // gives 2.
                    int wantOut = Mathf.RoundToInt(ModifierTuning.LeadCount.Value);
                    int wantHalls = Mathf.RoundToInt(ModifierTuning.LeadCountHalls.Value);
                    // Polls at most 24 times and stops early once both leaders reach their wanted
                    // counts.
                    for (int i = 0; i < 24 && (RarityMods3.MinionsOf(vault) < wantOut || RarityMods3.MinionsOf(halls) < wantHalls); i++)
                        yield return W(0.5f);
                    yield return W(1.5f);
                    Bad(RarityMods3.MinionsOf(vault) == wantOut, "open world: the full escort of " + wantOut + ": " + RarityMods3.MinionsOf(vault), ref bad);
                    Bad(RarityMods3.MinionsOf(halls) == wantHalls, "a Halls mob: " + wantHalls + " minions at most: " + RarityMods3.MinionsOf(halls), ref bad);

                    var escort = Character.GetAllCharacters().Where(RarityMods3.IsMinion).ToList();
                    // Requires a non-empty escort so All cannot pass on an empty list; both stored
                    // and active modifiers must be none.
                    Bad(escort.Count > 0 && escort.All(m => (long)RarityMods.Stored(m) == 0L && RarityMods.On(m) == RarityMods.Mod.None),
                        "escort minions carry no modifiers: " + escort.Count, ref bad);

                    // Escort objects are collected in made so the cleanup below can destroy them.
                    foreach (var m in escort)
                        made.Add(m.gameObject);
                }
                else Bad(false, "no leaders", ref bad);
            }

            // ToArray walks a fixed copy, so creatures leaving the list during the loop do not
            // disturb it.
            foreach (var m in Character.GetAllCharacters().ToArray())
                if (m != null && RarityMods3.IsMinion(m))
                    Gone4(m);
            // Restores ModsOff and the knobs a final time, whichever scenarios ran.
            CreatureRarity.ModsOff.Value = solo;
            foreach (var lk in circleKnobs)
                Tunables.TestSet(lk, null);
            foreach (var g in made)
            {
                // Catches objects that Unity has already destroyed, which compare equal to null.
                if (g == null) continue;
                var nv = g.GetComponent<ZNetView>();
                // Networked objects are claimed first and then removed through ZNetScene; objects
                // without a valid view are destroyed directly.
                if (nv != null && nv.IsValid()) { nv.ClaimOwnership(); ZNetScene.instance.Destroy(g); }
                else UnityEngine.Object.Destroy(g);
            }
            Clear(p);
            // Prints OK when no check failed, otherwise the number of failed checks.
            Line("  modgroups: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
