/*
 * Runs in-game self-test steps as coroutines and logs one line per check plus a summary. One step
 * drives a list of smelter and kiln scenarios under temporary Harmony patches and counts failures.
 * Another checks that two rock prefabs count as ore to every lookup the mod uses. The small Sp
 * helpers support staff-spell tests: they name or filter damage types, move a gem off its home
 * cell, wait on a condition or on staff hits, and turn the player toward a target. Each step
 * brackets its work with ErrStart and ErrStop, and the smelt step resets the probe state its
 * patches fill.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Gems;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>
    /// Each scenario is an enumerator that reports through a callback, and this step re-yields
    /// whatever it yields so Unity waits exactly as the scenario asks.
    /// </summary>
    private static IEnumerator Smelt1407Step(Player p)
    {
        ErrStart();
        var bad = 0;
        var cases = 0;
        Clear(p);
        Rows();
        p.SetGodMode(true);

        // A dedicated Harmony id lets UnpatchSelf in the finally block remove only these three
        // probes.
        var harmony = new Harmony("pov.selftest.smelt1407");
        harmony.Patch(AccessTools.Method(typeof(Smelter), "Spawn"), postfix: new HarmonyMethod(typeof(SelfTest), nameof(SmeltSpawnProbe)));
        harmony.Patch(AccessTools.Method(typeof(ItemDrop), "OnCreateNew", [typeof(ItemDrop), typeof(bool)]),
            postfix: new HarmonyMethod(typeof(SelfTest), nameof(SmeltMadeProbe)));
        // Priority.Last makes this prefix run after any other prefixes on UpdateSmelter.
        harmony.Patch(AccessTools.Method(typeof(Smelter), "UpdateSmelter"), prefix: new HarmonyMethod(typeof(SelfTest), nameof(SmeltSecProbe)) { priority = Priority.Last });

        // The two Chest feed scenarios share this one Mod instance.
        var feed = new Mod(Stat.ChestFeed, 1f, false);
        // The spread entries expand inline, so there are 27 scenarios in all. The four vacuum
        // categories give four cases, and the speeds 0, 0.5, 3 and 20 give four more, labelled
        // +0%, +50%, +300% and +2000%.
        List<SmeltCase> scenarios =
        [
            C("smelter, by hand, no owner", "smelter"),
            C("charcoal kiln, by hand, no owner", "charcoal_kiln"),
            C("blast furnace, by hand, no owner", "blastfurnace"),
            C("eitr refinery, by hand, no owner", "eitrrefinery"),
            C("smelter, by hand, owned", "smelter") with { Owned = true },
            C("charcoal kiln, by hand, owned", "charcoal_kiln") with { Owned = true },
            C("smelter, Chest feed from a chest", "smelter") with
            {
                Owned = true, Feed = true, Mods = [feed], NFuel = 8, Wait = 30f
            },
            C("charcoal kiln, Chest feed from a chest", "charcoal_kiln") with
            {
                Owned = true, Feed = true, Mods = [feed], Wait = 30f
            },
            ..new[] { VacuumChest.Category.All, VacuumChest.Category.Bars, VacuumChest.Category.Coal, VacuumChest.Category.Other }.Select(v =>
                C($"smelter + vacuum chest '{v}'", "smelter") with { Vac = v }),
            C("smelter + FULL vacuum chest 'All'", "smelter") with { Vac = VacuumChest.Category.All, VacFull = true },
            C("charcoal kiln + vacuum chest 'Coal'", "charcoal_kiln") with { Vac = VacuumChest.Category.Coal },
            C("charcoal kiln + vacuum chest 'Bars' (does not take coal)", "charcoal_kiln") with { Vac = VacuumChest.Category.Bars },
            ..new[] { 0f, 0.5f, 3f, 20f }.Select(s =>
                C($"smelter, smelt speed +{s * 100:0}%, vanilla time, 3600 s skipped", "smelter") with
                {
                    Owned = true, Sec = 0f, Skip = true, Rpc = true, NOre = 8, NFuel = 20, Mods = [Smt(s)], Wait = 8f, Speed = s
                }),
            C("charcoal kiln, smelt speed +300%, vanilla time, 3600 s skipped", "charcoal_kiln") with
            {
                Owned = true, Sec = 0f, Skip = true, Rpc = true, NOre = 4, Mods = [Smt(3f)], Wait = 6f
            },
            C("smelter, full queue, vanilla time, 3600 s skipped, no owner", "smelter") with
            {
                Sec = 0f, Skip = true, Rpc = true, NOre = 99, NFuel = 99, Wait = 8f
            },
            C("charcoal kiln, full queue, vanilla time, 3600 s skipped, no owner", "charcoal_kiln") with
            {
                Sec = 0f, Skip = true, Rpc = true, NOre = 99, Wait = 8f
            },
            C("smelter, output as one stack (m_spawnStack)", "smelter") with { Stack = true },
            C("charcoal kiln, stack output, 3600 s skipped", "charcoal_kiln") with
            {
                Stack = true, Sec = 0f, Skip = true, Rpc = true, NOre = 99, Wait = 8f
            },
            C("smelter, extra bar 100%", "smelter") with { Owned = true, Mods = [SeEx()], Factor = 2 },
            C("charcoal kiln, extra 100%", "charcoal_kiln") with { Owned = true, Mods = [SeEx()], Factor = 2 },
            C("smelter + vacuum chest 'All', extra bar 100%", "smelter") with
            {
                Owned = true, Mods = [SeEx()], Factor = 2, Vac = VacuumChest.Category.All
            }
        ];
        try
        {
            foreach (var c in scenarios)
            {
                cases++;
                var ok = true;
                string line = null;
                var run = SmeltCaseRun(p, c, (good, text) => { ok = good; line = text; });
                // MoveNext is driven by hand because C# forbids yield return inside a try that has
                // a catch. A scenario that throws is logged as a failure, and the loop moves on to
                // the next one instead of ending the whole step.
                while (true)
                {
                    object step;
                    try
                    {
                        if (!run.MoveNext())
                        {
                            break;
                        }

                        step = run.Current;
                    }
                    catch (Exception e)
                    {
                        ok = false;
                        line = $"{c.Label}: threw {e.GetType().Name}: {e.Message}";
                        break;
                    }

                    // Yielding outside the try is what keeps the try/catch legal in an iterator.
                    yield return step;
                }

                if (!ok)
                {
                    bad++;
                }

                // If a scenario ends without calling the callback, line stays null and ok stays
                // true. It prints "no result" and is not counted in bad.
                Line($"  {line ?? $"{c.Label}: no result"}{(ok ? "" : "  ! FAIL")}");
            }
        }
        finally
        {
            // These steps run whether the loop finishes or an exception escapes it, so the patches
            // and probe state never outlive the step.
            harmony.UnpatchSelf();
            smWatch = null;
            smProduct = null;
            smMade.Clear();
            // Clears leftovers within a 40-unit radius of the player.
            SmeltClean(p.transform.position, 40f);
            Rows();
            Clear(p);
        }

        Line($"  smelt1407: {cases} scenario(s), {bad} problem(s)");
        Line($"  errors: {ErrStop()}");
    }

    /// <summary>
    /// Nothing is yielded before the end; yield break only makes this an iterator so it fits the
    /// same step signature as the other steps.
    /// </summary>
    private static IEnumerator SoftTissueStep(Player p)
    {
        ErrStart();
        var bad = 0;
        // Adds one to bad for each failed check.
        string Tally(bool ok, string text)
        {
            if (!ok)
            {
                bad++;
            }

            return text;
        }

        foreach (var name in new[] { "giant_brain", "giant_brain_frac" })
        {
            // Guards against running before ZNetScene exists.
            var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
            if (!prefab)
            {
                Tally(false, $"{name}: no prefab");
                continue;
            }

            var destructible = prefab.GetComponent<Destructible>();
            var mineRock5 = prefab.GetComponent<MineRock5>();
            var mineRock = prefab.GetComponent<MineRock>();
            // The drop table comes from the first component found, in the order Destructible,
            // MineRock5, MineRock. If none is present, table is null and the check below fails.
            var table = destructible ? WeakSpots.OreTable(destructible) : mineRock5 ? mineRock5.m_dropItems : (object)mineRock != null ? mineRock.m_dropItems : null;
            // Uses the same order of preference for the component passed to DepositOf.
            var comp = (Component)destructible ?? mineRock5 ?? mineRock;
            var deposit = RuneVein.DepositOf(comp);
            // Passes only if all four hold: there is a table, map sight accepts it, the deposit is
            // Ore and the name is an ore rock.
            Tally(table != null && MapSight.Sights(table) && deposit == Subject.Ore && Gathering.IsOreRock(name),
                $"{name} ({(destructible ? "Destructible" : mineRock5 ? "MineRock5" : "MineRock")}): ore table {table != null}, map sight {table != null && MapSight.Sights(table)}, deposit {deposit}, ore rock {Gathering.IsOreRock(name)}");
        }

        Line($"  softtissue: {(bad == 0 ? "OK" : $"{bad} problem(s)")}");
        Line($"  errors: {ErrStop()}");
        yield break;
    }

    /// <summary>
    /// Joins, in fixed order, the names of damage types with a positive amount. For example blunt 5
    /// with fire 2 gives "blunt+fire", and all zero gives an empty string.
    /// </summary>
    private static string SpTypes(HitData.DamageTypes d)
    {
        return string.Join("+", new[]
        {
            ("blunt", d.m_blunt), ("slash", d.m_slash), ("pierce", d.m_pierce), ("fire", d.m_fire), ("frost", d.m_frost),
            ("lightning", d.m_lightning), ("poison", d.m_poison), ("spirit", d.m_spirit)
        }.Where(x => x.Item2 > 0).Select(x => x.Item1));
    }

    /// <summary>
    /// Returns true when no type outside the takes mask has positive damage; types inside the mask
    /// may still be zero. For example, with takes=Fire, damage of fire 10 gives true, while adding
    /// blunt 1 gives false.
    /// </summary>
    private static bool SpOnly(HitData.DamageTypes d, HitData.DamageType takes)
    {
        var one = true;
        if ((takes & HitData.DamageType.Blunt) == 0) one &= d.m_blunt <= 0;
        if ((takes & HitData.DamageType.Slash) == 0) one &= d.m_slash <= 0;
        if ((takes & HitData.DamageType.Pierce) == 0) one &= d.m_pierce <= 0;
        if ((takes & HitData.DamageType.Fire) == 0) one &= d.m_fire <= 0;
        if ((takes & HitData.DamageType.Frost) == 0) one &= d.m_frost <= 0;
        if ((takes & HitData.DamageType.Lightning) == 0) one &= d.m_lightning <= 0;
        if ((takes & HitData.DamageType.Poison) == 0) one &= d.m_poison <= 0;
        if ((takes & HitData.DamageType.Spirit) == 0) one &= d.m_spirit <= 0;
        return one;
    }

    /// <summary>
    /// Returns the cell id the gem ends on, or null. If the gem is on no cell, that is null. If it
    /// is on a non-home cell, that cell is returned. If it is on its home cell, it moves to the
    /// first open empty cell in GemBoard.Cells order and returns that id, but only when Move
    /// returns null. A non-null result from Move, or no free cell, gives null.
    /// </summary>
    private static string SpDeploy(ItemDrop.ItemData staff, GemDef d)
    {
        var uid = ItemGrants.UidOf(staff);
        var iid = ItemGrants.Iid(uid, d);
        var from = $"home:{d.Id}@{uid}";
        var s = GemPlayer.State;
        // When no cell holds this instance, the default pair yields a null key.
        var at = s.Cells.FirstOrDefault(kv => kv.Value.Iid == iid).Key;
        if (at == null)
        {
            return null;
        }

        if (!GemBoard.IsHome(at))
        {
            return at;
        }

        foreach (var c in GemBoard.Cells)
        {
            if (s.IsOpen(c.Id) && s.At(c.Id) == null)
            {
                return GemPlayer.Move(from, c.Id) != null ? null : c.Id;
            }
        }

        return null;
    }

    /// <summary>
    /// Ends when done is true or the time runs out, checking once per frame. done is tested first,
    /// so a condition met on the last frame still ends the wait normally.
    /// </summary>
    private static IEnumerator SpWait(Func<bool> done, float seconds)
    {
        var t0 = Time.time;
        while (!done() && Time.time - t0 < seconds)
        {
            yield return null;
        }
    }

    /// <summary>
    /// Ends wait seconds after starting, or one second after the first new hit so follow-up hits
    /// from the same cast are counted. With wait 5 and a first hit at 2.0 s, it ends at about 3.0
    /// s. spMax keeps the largest LastHit total seen at each change.
    /// </summary>
    private static IEnumerator SpBlows(int hits0, float wait)
    {
        spMax = 0f;
        var seen = hits0;
        var t0 = Time.time;
        var first = -1f;
        while (Time.time - t0 < wait && (first < 0 || Time.time - first < 1f))
        {
            // Any change in the count counts as a hit. Several hits in one frame are seen as one,
            // read through LastHit.
            if (StaffSpells.Hits != seen)
            {
                seen = StaffSpells.Hits;
                spMax = Mathf.Max(spMax, StaffSpells.LastHit.GetTotalDamage());
                if (first < 0)
                {
                    first = Time.time;
                }
            }

            yield return null;
        }
    }

    /// <summary>
    /// True when the weapon's secondary attack is a staff spell.
    /// </summary>
    private static bool SpAlt(ItemDrop.ItemData w)
    {
        return StaffSpells.Is(w.m_shared.m_secondaryAttack);
    }

    private static Attack SpAtk(ItemDrop.ItemData w)
    {
        // Picks the secondary attack when it is a staff spell, and the primary otherwise.
        return SpAlt(w) ? w.m_shared.m_secondaryAttack : w.m_shared.m_attack;
    }

    private static void SpAim(Player p, Character c)
    {
        var dir = c.GetCenterPoint() - p.GetEyePoint();
        // Skips aiming when the target's centre is within 0.1 units of the eye, where the
        // direction is unreliable.
        if (dir.sqrMagnitude < 0.01f)
        {
            return;
        }

        // Yaw uses only the horizontal part of the direction, so the body stays upright.
        var flat = dir;
        flat.y = 0f;
        p.transform.rotation = Quaternion.LookRotation(flat.normalized);
        p.m_lookYaw = Quaternion.LookRotation(flat.normalized);
        // Aiming up gives a negative pitch: a normalized y of 0.5 gives asin 30° and a pitch of
        // -30. The clamp keeps rounding from pushing Asin past ±1.
        p.m_lookPitch = -Mathf.Asin(Mathf.Clamp(dir.normalized.y, -1f, 1f)) * Mathf.Rad2Deg;
        p.SetLookDir(dir.normalized, 0f);
    }
}
