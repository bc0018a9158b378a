/*
 * Coroutine steps that drive the game's own systems and log whether a passive-tree feature behaves
 * as expected. Each step opens with ErrStart and ends with a line reporting ErrStop, keeps a local
 * failure tally, and writes one Line per check plus a summary of OK or the problem count. Steps
 * that change shared state, such as plugin settings, the player's placement cost, prefab fields or
 * granted stat rows, put it back before they finish, so later steps start from the same state.
 * Between actions the steps yield so the game runs frames before results are read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Splatform;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using PassiveTree.UI;

namespace PassiveTree;

/// <summary>
/// In-game self-tests, run step by step.
/// </summary>
public static partial class SelfTest
{
    /// <summary>
    /// Places saplings through the real build path with a mass-plant stat row. At several rotation
    /// notches it checks that every plant lands on the grid and axes the preview reported, then
    /// that a second bed placed beside the first takes the first bed's axes.
    /// </summary>
    private static System.Collections.IEnumerator T1177Step(Player p)
    {
        ErrStart();
        var fail = 0;
        // Field refs give read and write access to the player's private rotation index and its
        // degree step, so a notch can be forced without input; the expected angle is notch times
        // degField, e.g. notch 2 at a 22.5 step gives 45.
        var rotField = AccessTools.FieldRefAccess<Player, int>("m_placeRotation");
        var degField = AccessTools.FieldRefAccess<Player, float>("m_placeRotationDegrees");
        // A beech sapling, under either of its prefab names.
        var pf = ZNetScene.instance.GetPrefab("Beech_Sapling") ?? ZNetScene.instance.GetPrefab("Sapling_Beech");
        var plant = pf != null ? pf.GetComponent<Plant>() : null;
        var piece = pf != null ? pf.GetComponent<Piece>() : null;
        // Without both components nothing can be planted, so the step reports and stops before it
        // changes any state the finally block would have to restore.
        if (piece == null || plant == null)
        {
            Line("  ! t1177: no sapling piece");
            Line("  errors: " + ErrStop());
            yield break;
        }
        Line($"  t1177 sapling {pf.name}: random build rotation after placing {piece.m_randomInitBuildRotation} (the game re-rolls the build rotation after each)");
        // A small grow radius and no placement cost while the test runs; both are restored at the end.
        var growRadius = plant.m_growRadius;
        plant.m_growRadius = 0.4f;
        var noCost = p.m_noPlacementCost;
        p.m_noPlacementCost = true;

        // The build menu is opened for real, with a cultivator in hand and the sapling selected.
        ItemDrop.ItemData cult = null;
        // cult stays null if the cultivator could not be given; the unequip and inventory removal
        // in the finally block are guarded on that.
        cult = Give(p, "Cultivator");
        if (cult != null)
        {
            p.EquipItem(cult, true);
            yield return W(0.4f);
        }
        var pt = p.m_buildPieces;
        if (pt != null)
        {
            // The sapling is matched by prefab name; after the category is switched to the
            // sapling's, the index modulo 15 becomes the column and row 0 the row of the selected
            // cell.
            var idx = pt.m_pieces.FindIndex(x => x != null && x.name == pf.name);
            if (idx >= 0) { pt.SetCategory((int)piece.m_category); p.SetSelectedPiece(new Vector2Int(idx % 15, 0)); }
        }
        {
            var v = p.GetRightItem();
            Line($"  t1177 in hand: {(v?.m_dropPrefab != null ? v.m_dropPrefab.name : "nothing")}, build pieces {(pt != null ? pt.name : AgNone)}, sapling in them {(pt != null && pt.m_pieces.Exists(x => x != null && x.name == pf.name))}");
        }
        // TestHeld is cleared in the finally block, and the mass-plant row is followed by an empty
        // Rows call once the step ends.
        MassPlant.TestHeld = true;
        Rows(new[] { new Mod(Stat.MassPlant, 1, false) });
        yield return W(0.3f);
        var made = new List<GameObject>();
        var wallPf = ZNetScene.instance.GetPrefab("wood_wall_half");
        // A pinned 3x3 bed, so this test's expectations do not depend on the player's settings.
        var keepW = Plugin.MassPlantWidth.Value;
        var keepL = Plugin.MassPlantLength.Value;
        var keepCW = Plugin.MassPlantCentreWidth.Value;
        var keepCL = Plugin.MassPlantCentreLength.Value;
        Plugin.MassPlantWidth.Value = 3;
        Plugin.MassPlantLength.Value = 3;
        Plugin.MassPlantCentreWidth.Value = true;
        Plugin.MassPlantCentreLength.Value = true;
        // Every yield of the planting checks sits inside this try block, so disposing the
        // coroutine partway still runs the finally block and restores the settings.
        try
        {
            var fwd8 = p.transform.forward; fwd8.y = 0;
            fwd8.Normalize();
            Vector3.Cross(Vector3.up, fwd8);
            // For each notch: build a wall the bed will meet, aim at a fixed point, ask the
            // preview where the bed goes, then place for real with that rotation and expect
            // every plant on the preview's grid and axes, and the build rotation unchanged.
            foreach (var notch in new[] { 0, 1, 2, 3, 2 })
            {
                var at = p.transform.position + fwd8 * 8f;
                at.y = ZoneSystem.instance.GetGroundHeight(at);
                rotField(p) = notch;
                var deg = degField(p);
                // TestPreview returns the point where the bed will go and, through shown, the
                // angle in degrees of the axes the preview drew.
                var placeAt = MassPlant.TestPreview(at, plant, out var shown);
                var stp = MassPlant.TestStep;
                if (wallPf != null)
                {
                    var wRot = Quaternion.Euler(0.0f, shown, 0.0f);
                    // The wall stands 2.2 grid steps out along the preview's local x axis and is
                    // turned to the same angle, so the bed has a piece close by to meet.
                    var wAt = placeAt + wRot * Vector3.right * stp * 2.2f;
                    wAt.y = ZoneSystem.instance.GetGroundHeight(wAt);
                    made.Add(UnityEngine.Object.Instantiate(wallPf, wAt, wRot));
                }
                yield return W(0.3f);
                // Preview again, now that the wall stands.
                placeAt = MassPlant.TestPreview(at, plant, out shown);
                p.AddStamina(99999f);
                // Placement uses the notch's own angle, notch times deg; the checks then require
                // the plants to follow the preview's axes and the rotation index to stay at the
                // forced notch.
                p.PlacePiece(piece, placeAt, Quaternion.Euler(0.0f, notch * deg, 0.0f), false, false);
                yield return W(0.6f);
                int settledTo = rotField(p);
                var q = snapshot(placeAt, stp);
                var q1 = gridReport(q, placeAt, shown, stp, out var off, out var badOff);
                // A pass needs at least three plants found, gridReport's off flag set, none off
                // the grid, the preview angle within half a degree of notch times deg, and the
                // rotation index unchanged.
                var ok = q.Count >= 3 && off && badOff == 0 && rotDelta(shown, notch * deg) < 0.5f && settledTo == notch;
                if (!ok) { fail++; }
                Line($"  t1177 free bed at {notch * deg:0.#}°: preview axes {shown:0.#}°, step {stp:0.##}, planted {q.Count}, their recorded axes [{q1}], off the preview grid {badOff}, build rotation {notch} -> {settledTo} " +
                    $"(expected axes = {notch * deg:0.#}° on every plant, 0 off grid, at least 3 planted, rotation unchanged){(ok ? "" : "  ! FAIL")}");
                // Plants and walls are removed after every notch, so the next snapshot counts only
                // that notch's bed.
                foreach (var pl in q) { if (pl != null) { ZNetScene.instance.Destroy(pl.gameObject); } }
                foreach (var o in made) { if (o != null) { ZNetScene.instance.Destroy(o); } }
                made.Clear();
                yield return W(0.3f);
            }

            // Growing a bed: a second burst's preview must be on the first's bed.
            var fwd = p.transform.position + fwd8 * 8f;
            fwd.y = ZoneSystem.instance.GetGroundHeight(fwd);
            rotField(p) = 1;
            var placeAt2 = MassPlant.TestPreview(fwd, plant, out var shown2);
            var step2 = MassPlant.TestStep;
            p.AddStamina(99999f);
            // The piece is placed with identity rotation, so the beds' axes cannot come from this
            // argument.
            p.PlacePiece(piece, placeAt2, Quaternion.identity, false, false);
            yield return W(0.6f);
            var bed1 = snapshot(placeAt2, step2);
            // The first bed's plants go into made so that the cleanup after the finally block
            // destroys them.
            foreach (var pl in bed1) { made.Add(pl.gameObject); }
            // Then an adjacent bed beside it, as the player would place: its axes must be
            // the first bed's, never its own rotation wheel (which sits at 45° here).
            rotField(p) = 2;
            // The second point is three grid steps along the first bed's x axis. A centred 3x3 bed
            // there covers steps two to four, directly beside the first bed's last column at step
            // one.
            var placeAt3 = placeAt2 + Quaternion.Euler(0f, shown2, 0f) * Vector3.right * step2 * 3f;
            placeAt3.y = ZoneSystem.instance.GetGroundHeight(placeAt3);
            var predicted3 = MassPlant.TestPreview(placeAt3, plant, out var shown3);
            p.AddStamina(99999f);
            p.PlacePiece(piece, predicted3, Quaternion.identity, false, false);
            yield return W(0.6f);
            var bed2 = snapshot(predicted3, step2);
            // A snapshot around the second point can include the first bed's edge plants, so any
            // already in bed1 are dropped before the second bed is judged.
            bed2.RemoveAll(pl => bed1.Contains(pl));
            foreach (var pl in bed2) { made.Add(pl.gameObject); }
            // The second bed is measured against the first bed's angle shown2 and its step, with
            // the second preview's point as the grid origin.
            var q2 = gridReport(bed2, predicted3, shown2, step2, out var off2, out var badA2);
            // Joined means at least three plants in the first bed and one in the second, the
            // second preview within half a degree of the first, and every second-bed plant on the
            // first bed's grid.
            var joined = bed1.Count >= 3 && bed2.Count >= 1 && rotDelta(shown3, shown2) < 0.5f && off2 && badA2 == 0;
            if (!joined) { fail++; }
            Line($"  t1177 joined bed: first {shown2:0.#}° ({bed1.Count} planted), wheel at 45°, second preview {shown3:0.#}°, second planted {bed2.Count}, their axes [{q2}], off the first bed's grid {badA2} " +
                $"(expected second preview = first, every second plant recorded with the first's axes, 0 off grid)" + (joined ? "" : "  ! FAIL"));
        }
        finally
        {
            // The restore runs on every exit from the try block, including early disposal of the
            // coroutine, so the prefab's grow radius and the plugin settings are never left at
            // their test values.
            plant.m_growRadius = growRadius;
            MassPlant.TestHeld = false;
            p.m_noPlacementCost = noCost;
            Plugin.MassPlantWidth.Value = keepW;
            Plugin.MassPlantLength.Value = keepL;
            Plugin.MassPlantCentreWidth.Value = keepCW;
            Plugin.MassPlantCentreLength.Value = keepCL;
            if (cult != null)
            {
                p.UnequipItem(cult, false);
                p.GetInventory().RemoveItem(cult);
            }
        }
        // Leftover walls and bed plants are destroyed here, after the finally block, on the normal
        // path only.
        foreach (var o in made) { if (o != null) { ZNetScene.instance.Destroy(o); } }
        Rows(Array.Empty<Mod>());
        Line("  t1177 mass planting rotation: " + (fail == 0 ? "OK" : fail + " problem(s)"));
        Line("  errors: " + ErrStop());
    }

    /// <summary>
    /// Moves world time to four points of the coming day, then compares the mod's night test, the
    /// game's IsNight and whether the night bonus is active, logging the experience multiplier that
    /// results.
    /// </summary>
    private static System.Collections.IEnumerator T1178Step(Player p)
    {
        ErrStart();
        var env = EnvMan.instance;
        var net = ZNet.instance;
        if (env == null || net == null)
        {
            Line("  ! t1178: no EnvMan/ZNet");
            Line("  errors: " + ErrStop());
            yield break;
        }
        // A negative configured bonus is clamped to zero, so the logged multiplier is never below
        // 1.
        var bonus = Mathf.Max(0f, Plugin.NightXpBonus.Value);
        var t = net.GetTimeSeconds();
        var len = env.m_dayLengthSec;
        // day is the index of the next whole day, e.g. t 2500 with len 1800 gives floor(1.39) + 1
        // = 2, so noon lands at 2*1800 + 900 = 4500 seconds.
        var day = Math.Floor(t / len) + 1;
        var fail = 0;
        foreach (var (name, want, wantNight) in new[] { ("noon", 0.5, false), ("evening", 0.78, false), ("midnight", 0.99, true), ("dawn", 0.12, true) })
        {
            // Dawn is put one day after the others; with day 2 and len 1800 it lands at 3*1800 +
            // 216 = 5616 seconds.
            var target = (day + (want < 0.5 && name == "dawn" ? 1 : 0)) * len + want * len;
            // A target already in the past is pushed on by one full day, so time is never set
            // backward.
            if (target < net.GetTimeSeconds()) { target += len; }
            net.SetNetTime(target);
            yield return W(6f);
            var night = Effects.IsNightNow();
            var gameNight = EnvMan.IsNight();
            var active = Effects.Night;
            // The bonus only counts while the night flag is active, e.g. a bonus of 0.5 logs x1.5
            // at night and x1 by day.
            var multiplier = 1f + (active ? bonus : 0f);
            // The bonus flag must match the expected night unless CraftPathfinder.Evening is set,
            // which excuses that one condition; the two night tests must always agree.
            var ok = night == wantNight && gameNight == night && (active == wantNight || CraftPathfinder.Evening);
            if (!ok) { fail++; }
            Line($"  t1178 {name}: sun {Effects.SunFraction(env):0.00}, night by our clock {night}, game IsNight {gameNight}, night bonus active {active} (x{multiplier:0.##}) " +
                $"(expected {wantNight}, same as the game)" + (ok ? "" : "  ! FAIL"));
        }
        Line("  t1178 night experience: " + (fail == 0 ? "OK" : fail + " problem(s)"));
        Line("  errors: " + ErrStop());
    }

    /// <summary>
    /// Finds travel nodes that offer at least three options and groups them by the order of their
    /// option names. For one node per order it checks each option's icon and colour against the
    /// attribute its mods grant.
    /// </summary>
    private static System.Collections.IEnumerator T1192Step(Player p)
    {
        ErrStart();
        var fail = 0;

        // Which nodes choose between attributes: travel, with an option per attribute.
        var attr = Tree.Nodes.Values.Where(n => n.Size == NodeSize.Travel && n.Options != null && n.Options.Count >= 3).ToList();
        // The group key is the option names joined with commas, so two nodes offering the same
        // options in a different order form separate groups.
        var byOrder = attr.GroupBy(n => string.Join(",", n.Options.Select(o => o.Name).ToArray()));
        Line($"  t1192 steps with an attribute choice: {attr.Count}, option orders: " + string.Join(" | ", byOrder.Select(g => g.Key + " x" + g.Count()).ToArray()));

        foreach (var g in byOrder)
        {
            var sample = g.First();
            for (var i = 0; i < sample.Options.Count; i++)
            {
                // Takes the first Strength, Dexterity or Intelligence stat among the option's
                // mods; with none, FirstOrDefault gives the enum's default value.
                var key = sample.Options[i].Mods.Select(m => m.Key).FirstOrDefault(k => k == Stat.AttrStrength || k == Stat.AttrDexterity || k == Stat.AttrIntelligence);
                var icon = UiKit.AttributeIcon(sample, i);
                // Icons are told apart by comparing with the three indexed icons, 0 for dexterity,
                // 1 for strength and 2 for intelligence; any other icon counts as neutral.
                var shown = icon == UiKit.AttributeIcon(0) ? "dexterity" : (icon == UiKit.AttributeIcon(1) ? "strength" : (icon == UiKit.AttributeIcon(2) ? "intelligence" : "neutral"));
                var c = NodeView.AttrColour(sample, i);
                // The hue is the strongest channel; on a tie between red and another channel red
                // loses, and a green-blue tie reads as blue.
                var hue = c.r > c.g && c.r > c.b ? "red" : (c.g > c.b ? "green" : "blue");
                var want = Want(key);
                // Every expected attribute other than strength or dexterity, neutral included,
                // expects blue.
                var expect = want == "strength" ? "red" : (want == "dexterity" ? "green" : "blue");
                var ok = shown == want && hue == expect;
                if (!ok) { fail++; }
                Line($"  t1192 {sample.Id} option {i} '{sample.Options[i].Name}': icon {shown}, colour {hue} (expected {want}, {expect})" + (ok ? "" : "  ! FAIL"));
            }
        }
        Line("  t1192 attribute icons: " + (fail == 0 ? "OK" : fail + " problem(s)"));
        Line("  errors: " + ErrStop());
        // The step never yields a value, and this yield break is what makes the method an
        // iterator.
        yield break;
    }

    /// <summary>
    /// Checks the weapon names listed for each attribute, the pair of attributes read for a
    /// sceptre, and that the skill multiplier centre rises with either attribute for the sceptre
    /// but not for a club under Intelligence.
    /// </summary>
    private static System.Collections.IEnumerator T1193Step(Player p)
    {
        ErrStart();
        var fail = 0;

        // Which weapons each attribute scales: scepters by every attribute but Dexterity.
        foreach (var k in new[] { Stat.AttrStrength, Stat.AttrDexterity, Stat.AttrIntelligence })
        {
            var has = Names(k);
            var want = k == Stat.AttrDexterity ? "not in" : "in";
            // The test is a case-sensitive substring search for "scepter" in the names string, so
            // it requires that spelling.
            var ok = has.Contains("scepter") == (want == "in");
            if (!ok) { fail++; }
            Line($"  t1193 {k} weapons: '{has}' (expected scepters {want} the list){(ok ? "" : "  ! FAIL")}");
        }

        Clear(p);
        Rows(Array.Empty<Mod>());
        yield return W(0.3f);

        // The sceptre must be scaled by Strength and Intelligence.
        var scepter = Give(p, "PT_SceptrePious");
        var club = Give(p, "Club");
        if (scepter == null || club == null)
        {
            Line("  ! t1193: no sceptre or club");
            Line("  errors: " + ErrStop());
            yield break;
        }
        // AttrsFor returns two attribute stats for the item; the sceptre must give Strength first
        // and Intelligence second.
        StatText.AttrsFor(scepter, scepter.m_shared.m_skillType, out var sk, out var sk2);
        var attrs = sk == Stat.AttrStrength && sk2 == Stat.AttrIntelligence;
        if (!attrs) { fail++; }
        Line($"  t1193 sceptre skill {scepter.m_shared.m_skillType}, attributes {sk}/{sk2} (expected AttrStrength/AttrIntelligence){(attrs ? "" : "  ! FAIL")}");

        // The skill multiplier centre must rise with either attribute for the sceptre,
        // while Intelligence leaves the club's unchanged.
        var set0 = Progress.Current.Stats;
        // Both centres are first measured with the stat set that follows the empty Rows call, as a
        // baseline.
        var sCentre0 = StatText.SkillCenter(scepter.m_shared.m_skillType, set0, scepter);
        var cCentre0 = StatText.SkillCenter(club.m_shared.m_skillType, set0, club);
        Rows(new[] { new Mod(Stat.AttrIntelligence, 200f, false) });
        yield return W(0.3f);
        var set1 = Progress.Current.Stats;
        var sCentre1 = StatText.SkillCenter(scepter.m_shared.m_skillType, set1, scepter);
        var cCentre1 = StatText.SkillCenter(club.m_shared.m_skillType, set1, club);
        Rows(new[] { new Mod(Stat.AttrStrength, 200f, false) });
        yield return W(0.3f);
        var set2 = Progress.Current.Stats;
        var sCentre2 = StatText.SkillCenter(scepter.m_shared.m_skillType, set2, scepter);
        // The sceptre must gain more than 0.01 over its baseline at each stage, while the club may
        // drift by less than 0.001.
        var sCentreUp = sCentre1 > sCentre0 + 0.01f;
        var cCentreSame = Mathf.Abs(cCentre1 - cCentre0) < 0.001f;
        var sCentreUp2 = sCentre2 > sCentre0 + 0.01f;
        if (!sCentreUp || !cCentreSame || !sCentreUp2) { fail++; }
        Line($"  t1193 skill multiplier centre: sceptre {sCentre0:0.###} -> +200 INT {sCentre1:0.###} -> +200 STR {sCentre2:0.###}; club {cCentre0:0.###} -> +200 INT {cCentre1:0.###} (expected sceptre up with INT and with STR, club unchanged by INT){(sCentreUp && cCentreSame && sCentreUp2 ? "" : "  ! FAIL")}");

        Rows(Array.Empty<Mod>());
        Line("  t1193 sceptre attributes: " + (fail == 0 ? "OK" : fail + " problem(s)"));
        Line("  errors: " + ErrStop());
    }

    // t1223: blasts are recorded while the test is on.
    private static void T1223AoePost(Aoe __instance)
    {
        // Follows Harmony's naming for the patched Aoe instance; while t1223On is set, each
        // blast's position and radius are added to t1223Blasts.
        if (t1223On && __instance != null) { t1223Blasts.Add((__instance.transform.position, __instance.m_radius)); }
    }
    /// <summary>
    /// Formats blunt, fire and total damage for a t1223 log line.
    /// </summary>
    private static string T1223Dmg(HitData.DamageTypes d) => $"blunt {d.m_blunt:0.#}, fire {d.m_fire:0.#}, total {d.GetTotalDamage():0.#}";
}
