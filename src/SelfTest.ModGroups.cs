/*
 * Runs an in-game check, as a coroutine for the given player, of how enemy modifiers are split
 * into groups and limited. It first compares the group lists and tuning knobs with fixed
 * expectations, then spawns test creatures ahead of the player. On those creatures it draws
 * modifiers repeatedly for the per-enemy limits, spawns a dense pack for the nearby limits, and
 * probes the 40 m radius edge. It then checks that a roll survives neighbours, repeated syncs and
 * a non-owner sync, that a forced set is kept, and that open-world and Halls leaders get their
 * escort counts. Each stage clears its area and waits before the next, and knob overrides are
 * reset before the final report.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static IEnumerator ModGroupsStep(Player p)
        {
            // Paired with ErrStop at the end, whose result is printed as the error line of the
            // report.
            ErrStart();
            var bad = 0;
            void Expect(bool ok, string what) { if (!ok) bad++; SelfTest.Expect(ok, what); }
            var made = new List<GameObject>();
            Clear(p);
            // Keeps the player alive while hostile test creatures are spawned in front of them.
            p.SetGodMode(true);
            // Flattens the player's facing to the ground plane; Cross(up, fwd) then gives the
            // horizontal right-hand direction used to place creatures side by side.
            var fwd = p.transform.forward;
            fwd.y = 0;
            fwd.Normalize();
            var right = Vector3.Cross(Vector3.up, fwd);
            var pos = p.transform.position;
            var saved = CreatureRarity.ModsOff.Value;
            // These three nearby knobs are overridden with 99 during the per-enemy draws and reset
            // with null afterwards.
            var owned = new[] { "modgroup.shell.near", "modgroup.aura.near", "modgroup.summon.near" };

            // every modifier sits in the group the owner listed
            var all = RarityMods.All();
            // Each group's ids are one space-separated string, split where needed; the Shell, Aura
            // and Summon strings also build the draw pools below.
            var expected = new Dictionary<RarityMods.ModGroup, string>
            {
                { RarityMods.ModGroup.Common, "swift furious armored hardy burning chilling shocking venomous greedy keen steadfast piercing unbreakable headsman critical backstabber quickened charger blink leaper volley ricochet sunderer glutton" },
                { RarityMods.ModGroup.Shell, "warded mirror magmatic totemic unseen" },
                { RarityMods.ModGroup.Aura, "reeking bound deathward curser warcaller windcaller bloodcaller stonecaller souleater heir" },
                { RarityMods.ModGroup.Summon, "leader splitting rootcaller runecarver rotten blast detonating" },
            };
            // The four lists hold 24 + 5 + 10 + 7 = 46 ids, so a modifier missing from the lists
            // fails here even when every group check passes.
            Expect(all.Count == 46, "46 modifiers: " + all.Count);
            foreach (var kv in expected)
            {
                // Both sides are sorted, so order is ignored, but a duplicate or a modifier in the
                // wrong group makes the sequences differ.
                var want = kv.Value.Split(' ').OrderBy(s => s).ToArray();
                var got = all.Where(m => RarityMods.GroupOf(m.Bit) == kv.Key).Select(m => m.Id).OrderBy(s => s).ToArray();
                Expect(want.SequenceEqual(got), kv.Key + ": " + got.Length + " modifiers as the owner listed");
            }

            // the group knobs, on one enemy and nearby
            Expect(KnobOf("modgroup.shell.one") == 1 && KnobOf("modgroup.aura.one") == 2 && KnobOf("modgroup.summon.one") == 3, "knobs on one enemy: 1 shell, 2 auras, 3 summons");
            Expect(KnobOf("modgroup.shell.near") == 3 && KnobOf("modgroup.aura.near") == 2 && KnobOf("modgroup.summon.near") == 2, "knobs nearby: 3 shells, 2 auras, 2 summons");
            Expect(Mathf.Approximately(Tunables.Of("modgroup.radius"), 40), "knob radius: " + Tunables.Of("modgroup.radius"));
            // Also requires the Halls escort knob to be backed by a config entry, not only to
            // carry the value 2.
            Expect(Mathf.Approximately(ModifierTuning.LeadCountHalls.Value, 2) && ModifierTuning.LeadCountHalls.Entry != null, "knob Halls escort: " + ModifierTuning.LeadCountHalls.Value);

            // the per-enemy limits, with the nearby limits out of the way
            var limited = expected.Keys.Where(g => g != RarityMods.ModGroup.Common).ToArray();
            // Twelve common ids allowed alongside the limited groups, so a draw turned away by a
            // limit still has commons to take its place.
            var safe = new[] { "swift", "furious", "hardy", "keen", "steadfast", "unbreakable", "armored", "greedy", "piercing", "headsman", "critical", "backstabber" };
            // Point 14 m ahead of the player; a 70 m clear around it removes stray creatures that
            // could count toward nearby limits.
            var dart = pos + fwd * 14f;
            ClearAround(dart, 70f);
            yield return W(0.4f);
            // Setting the nearby limits to 99 leaves only the per-enemy limits able to stop a
            // draw.
            foreach (var id in owned) Tunables.TestSet(id, 99);
            var c = TesterSpawn(dart);
            if (c != null)
            {
                // Restricts draws to all 22 limited ids plus the 12 safe commons.
                AllowOnly(expected[RarityMods.ModGroup.Shell].Split(' ')
                    .Concat(expected[RarityMods.ModGroup.Aura].Split(' ')).Concat(expected[RarityMods.ModGroup.Summon].Split(' '))
                    .Concat(safe));
                int most1 = 0, most2 = 0, most3 = 0, offlist = 0, throughish = 0;
                // Each of the 60 rounds wipes the creature and fills 8 slots. The highest
                // per-group count seen is compared with the one-enemy knobs 1, 2 and 3, and
                // throughish counts rounds where 5 or more of the 8 landed in limited groups.
                for (var r = 0; r < 60; r++)
                {
                    RarityMods.Set(c, RarityMods.Mod.None);
                    RarityMods.Fill(c, 8);
                    var mods = RarityMods.Stored(c);
                    most1 = Mathf.Max(most1, CountIn(mods, RarityMods.ModGroup.Shell));
                    most2 = Mathf.Max(most2, CountIn(mods, RarityMods.ModGroup.Aura));
                    most3 = Mathf.Max(most3, CountIn(mods, RarityMods.ModGroup.Summon));
                    if (ModCount(mods) != 8) offlist++;
                    if (CountIn(mods, RarityMods.ModGroup.Shell) + CountIn(mods, RarityMods.ModGroup.Aura) + CountIn(mods, RarityMods.ModGroup.Summon) >= 5) throughish++;
                }
                Line("  drawn 60x8 with the nearby limits out of the way: most on one enemy shells " + most1 + ", auras " + most2 + ", summons " + most3 + "; rolls heavy in limited groups " + throughish);
                Expect(most1 == 1 && most2 == 2 && most3 <= 3, "per-enemy limits hold under draws heavy in the limited groups");
                // Guards against a vacuous pass: a summons maximum of at least 2 and some heavy
                // rounds show the limits were actually tested.
                Expect(most3 >= 2 && throughish > 0, "and the limits did have something to stop");
                Expect(offlist == 0, "a common one took the slot: always 8 modifiers");
            }
            else Expect(false, "no creature to draw on");
            // Restores the ModsOff value captured before the test began.
            CreatureRarity.ModsOff.Value = saved;
            foreach (var id in owned) Tunables.TestSet(id, null);
            Gone4(c);
            yield return W(0.4f);

            // the pack
            ClearAround(dart, 70f);
            yield return W(0.4f);
            var pack = SpawnPack(dart, 30, 14f);
            yield return W(0.2f);
            // Indexed by the group's int value; only slots 1 to 3 are read back, as shells, auras
            // and summons.
            var d = new int[4];
            var anyS3 = 0;
            var full = 0;
            foreach (var q in pack)
            {
                var m = RarityMods.Stored(q);
                foreach (var g in limited) d[(int)g] += CountIn(m, g);
                if (CreatureStars.Of(q) == 3) anyS3++;
                // A pack member counts as full when it holds exactly as many modifiers as
                // RarityRoll.ModsFor returns for its star count.
                if (ModCount(m) == RarityRoll.ModsFor(CreatureStars.Of(q))) full++;
            }
            // Prints 28, twice the 14 m spread given to SpawnPack.
            Line("  pack of " + pack.Count + " within " + 28f.ToString("0") + " m: shells " + d[1] + ", auras " + d[2] + ", summons " + d[3]);
            Expect(pack.Count == 30 && anyS3 == pack.Count, "every one of the pack has three stars: " + anyS3);
            Expect(full == pack.Count, "every one keeps one modifier per star: " + full);
            // Each bound is one under the nearby knob plus the one-enemy knob: shells 2 + 1 = 3,
            // auras 1 + 2 = 3, summons 1 + 3 = 4.
            Expect(d[1] <= 3 && d[2] <= 3 && d[3] <= 4, "the pack holds the nearby limits: no enemy draws a group already at its limit around it, its own limit included (shells 3, auras 3, summons 4 at most)");
            Expect(d[2] + d[3] > 0, "the limited groups still appear");
            ClearAround(dart, 70f);
            yield return W(0.4f);

            // the edge of the radius: next to a creature with two auras the draw inside it is a common one, beyond it an aura can come
            var mid = pos + fwd * 8f;
            var blessed = TesterSpawn(mid);
            if (blessed != null)
            {
                // Two auras, Warcaller and Windcaller, fill the nearby aura limit of 2 around this
                // creature.
                RarityMods.Set(blessed, RarityMods.Mod.Swift | RarityMods.Mod.Warcaller | RarityMods.Mod.Windcaller);
                // 38 m and 42 m sit just either side of the 40 m radius checked above.
                var insideA = TesterSpawn(mid + right * 38f);
                var outside = TesterSpawn(mid + right * 42f);
                if (insideA != null && outside != null)
                {
                    Line("  edge of the radius: tester A " + Vector3.Distance(insideA.transform.position, blessed.transform.position).ToString("0.0") + " m, tester B " + Vector3.Distance(outside.transform.position, blessed.transform.position).ToString("0.0") + " m");
                    // With only auras and three commons allowed, every single-slot draw is either
                    // an aura or a common.
                    AllowOnly(expected[RarityMods.ModGroup.Aura].Split(' ').Concat(new[] { "swift", "furious", "hardy" }));
                    int auraInside = 0, commonInside = 0, auraOutside = 0, notCommon = 0;
                    for (var r = 0; r < 60; r++)
                    {
                        RarityMods.Set(insideA, RarityMods.Mod.None);
                        RarityMods.Fill(insideA, 1);
                        var given = RarityMods.Stored(insideA);
                        if (CountIn(given, RarityMods.ModGroup.Aura) > 0) auraInside++;
                        else if (ModCount(given) == 1) commonInside++;
                        if (ModCount(given) != 1) notCommon++;
                        RarityMods.Set(outside, RarityMods.Mod.None);
                        RarityMods.Fill(outside, 1);
                        if (CountIn(RarityMods.Stored(outside), RarityMods.ModGroup.Aura) > 0) auraOutside++;
                    }
                    CreatureRarity.ModsOff.Value = saved;
                    Line("  of 60 draws: inside the radius auras " + auraInside + ", commons " + commonInside + "; beyond it auras " + auraOutside);
                    // All 60 inside draws must come out as exactly one common modifier.
                    Expect(auraInside == 0 && commonInside == 60 && notCommon == 0, "just inside: over the limit, replaced by a common one, the count kept");
                    // More than half of the 60 draws beyond the radius must be auras.
                    Expect(auraOutside > 30, "just beyond: the limit does not reach");
                }
                else Expect(false, "no creatures at the edge");
            }
            else Expect(false, "no saturated creature");
            ClearAround(mid, 70f);
            yield return W(0.4f);

            // a roll stays put: neighbours, repeated syncs and a client that does not own the creature change nothing
            var perch = pos + fwd * 8f + right * 6f;
            var baseStar = TesterSpawn(perch);
            if (baseStar != null)
            {
                yield return W(0.2f);
                var star = RarityMods.Stored(baseStar);
                Expect(ModCount(star) == 3, "rolled on its own: " + star);
                var cluster = SpawnPack(perch + fwd * 6f, 8, 3f);
                yield return W(ArenaFlat);
                Expect(RarityMods.Stored(baseStar) == star, "neighbours appearing change nothing: " + RarityMods.Stored(baseStar));
                // Gives the neighbours a fixed all-common set before killing them, so their deaths
                // are the only change measured.
                foreach (var q in cluster) RarityMods.Set(q, RarityMods.Mod.Swift | RarityMods.Mod.Furious | RarityMods.Mod.Hardy);
                yield return W(0.1f);
                foreach (var q in cluster) TgKill(q, p);
                yield return W(1.5f);
                Expect(RarityMods.Stored(baseStar) == star, "neighbours dying change nothing: " + RarityMods.Stored(baseStar));
                for (var r = 0; r < 5; r++)
                {
                    RarityRoll.Sync(baseStar);
                    yield return W(0.1f);
                }
                Expect(RarityMods.Stored(baseStar) == star, "repeated sync changes nothing");
                var zdoNow = baseStar.m_nview.GetZDO();
                var before = RarityMods.Read(zdoNow);
                // Hands the creature's ZDO to another owner id, so the following Sync runs as it
                // would on a peer that does not own it.
                zdoNow.SetOwner(999);
                RarityRoll.Sync(baseStar);
                Expect(RarityMods.Read(zdoNow) == before, "a client that does not own the creature does not roll");
                // Takes ownership back so the clearing that follows acts on a creature this peer
                // owns.
                baseStar.m_nview.ClaimOwnership();
            }
            else Expect(false, "no creature to keep");
            ClearAround(perch, 70f);
            yield return W(0.4f);

            // a forced set is kept past the limits
            var forced = TesterSpawn(pos + fwd * 8f);
            var other = TesterSpawn(pos + fwd * 8f + right * 3f);
            if (forced != null && other != null)
            {
                // Saturates auras nearby, then gives a creature 3 m away three auras, over both
                // the one-enemy limit of 2 and the nearby limit.
                RarityMods.Set(forced, RarityMods.Mod.Swift | RarityMods.Mod.Warcaller | RarityMods.Mod.Windcaller);
                var held = RarityMods.Mod.Reeking | RarityMods.Mod.Bloodcaller | RarityMods.Mod.Stonecaller;
                RarityMods.Set(other, held);
                yield return W(ArenaFlat);
                Expect(RarityMods.Stored(other) == held, "RarityMods.Set keeps three auras past both limits: " + RarityMods.Stored(other));
            }
            else Expect(false, "no creatures to force");
            ClearAround(pos + fwd * 8f, 70f);
            yield return W(0.4f);

            // the escort, in the open world and in the Halls: ModifierTuning.LeadCount and LeadCountHalls
            var lead = TesterSpawn(pos + fwd * 8f - right * 4f);
            var hall = TesterSpawn(pos + fwd * 8f + right * 4f);
            if (lead != null && hall != null)
            {
                // Writes this ZDO value to mark the second leader as a Halls mob, so the Halls
                // escort count applies to it.
                hall.m_nview.GetZDO().Set("pt.halls.run", "modgroups");
                RarityMods.Set(lead, RarityMods.Mod.Swift | RarityMods.Mod.Hardy | RarityMods.Mod.Leader);
                RarityMods.Set(hall, RarityMods.Mod.Swift | RarityMods.Mod.Hardy | RarityMods.Mod.Leader);
                var open = Mathf.RoundToInt(ModifierTuning.LeadCount.Value);
                var halls = Mathf.RoundToInt(ModifierTuning.LeadCountHalls.Value);
                // Polls every 0.5 s, at most 24 times (12 s), until both leaders reach their
                // counts. The extra 1.5 s wait lets any surplus minion appear before the equality
                // checks.
                for (var t = 0; t < 24 && (RarityMods3.MinionsOf(lead) < open || RarityMods3.MinionsOf(hall) < halls); t++) yield return W(0.5f);
                yield return W(1.5f);
                Expect(RarityMods3.MinionsOf(lead) == open, "open world: the full escort of " + open + ": " + RarityMods3.MinionsOf(lead));
                Expect(RarityMods3.MinionsOf(hall) == halls, "a Halls mob: " + halls + " minions at most: " + RarityMods3.MinionsOf(hall));
                var minions = Character.GetAllCharacters().Where(RarityMods3.IsMinion).ToList();
                // Casting to ulong checks that the stored value is zero, not only that the active
                // set reads as None.
                Expect(minions.Count > 0 && minions.All(m => (ulong)RarityMods.Stored(m) == 0 && RarityMods.On(m) == RarityMods.Mod.None), "escort minions carry no modifiers: " + minions.Count);
                // Minions are recorded so they can be destroyed again at cleanup if they still
                // exist.
                foreach (var m in minions) made.Add(m.gameObject);
            }
            else Expect(false, "no leaders");
            // Copied to an array before the loop, so the loop does not iterate the live character
            // list while minions are removed.
            foreach (var q in Character.GetAllCharacters().ToArray()) if (q != null && RarityMods3.IsMinion(q)) Gone4(q);
            CreatureRarity.ModsOff.Value = saved;
            foreach (var id in owned) Tunables.TestSet(id, null);
            foreach (var obj in made)
            {
                // Skips entries already removed by the minion sweep just above.
                if (obj == null) continue;
                var z = obj.GetComponent<ZNetView>();
                // Networked objects are claimed first and removed through ZNetScene; objects
                // without a valid view are destroyed locally.
                if (z != null && z.IsValid()) { z.ClaimOwnership(); ZNetScene.instance.Destroy(obj); }
                else Object.Destroy(obj);
            }
            Clear(p);
            Line("  modgroups: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
