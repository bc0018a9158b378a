/*
 * Places six buried treasure chests around the arena, reshapes the ground near some of them and
 * checks that each chest keeps to the ground. The checks go through the shared helpers Ac, Line, W
 * and SampleGround. A ChestRun holds what the steps share: the run's tag, the burial depth, the
 * chosen raise and lower terrain ops and the list of made objects, which is handed to Finish at
 * the end. The order matters. Ground is raised and lowered before the chests spawn. Then the fifth
 * chest's ground is raised, the sixth chest is lifted into the air and the first is dug out with a
 * pickaxe.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using PassiveTree.Encounters;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>Places treasure chests on flat ground, on a slope, on ground raised or lowered before,
        /// on ground raised after, and one hanging over the ground. Then it digs one out with a pickaxe
        /// and checks that each chest keeps to the ground.</summary>
        private static IEnumerator TmapChest1205Step(Player p)
        {
            var run = new ChestRun();
            ErrStart();
            // The counter is reset so that the closing OK line counts only this run's failed
            // checks.
            acBad = 0;
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);
            // The tick count gives each run its own tag.
            run.tag = "tc" + ((uint)Environment.TickCount).ToString("x");
            Vector3 o = p.transform.position, fw = Fw(p);
            // This is a horizontal vector at right angles to the facing direction, used to place
            // spots to either side.
            Vector3 side = Vector3.Cross(fw, Vector3.up);
            run.depth = Tunables.Of("tmap.depth");
            run.made = new List<string>();
            // Only terrain ops that raise or lower without levelling are kept.
            var ops = ObjectDB.instance.m_terrainOps
                .Where(delegate(TerrainOp z) { return z != null && z.m_settings != null && z.m_settings.m_raise && !z.m_settings.m_level; })
                .ToList();
            // The raise op with the largest positive delta is picked. It is null if none exists,
            // and the log line below then prints it empty.
            run.raiseOp = ops.Where(delegate(TerrainOp z) { return z.m_settings.m_raiseDelta > 0; })
                             .OrderByDescending(delegate(TerrainOp z) { return z.m_settings.m_raiseDelta; }).FirstOrDefault();
            // Sorting in ascending order puts the most negative delta first, so this picks the
            // strongest lowering op.
            run.lowerOp = ops.Where(delegate(TerrainOp z) { return z.m_settings.m_raiseDelta < 0; })
                             .OrderBy(delegate(TerrainOp z) { return z.m_settings.m_raiseDelta; }).FirstOrDefault();
            Line(string.Format("  terrain ops: raise {0} {1:0.00} r {2:0.0}, lower {3} {4:0.00} r {5:0.0}",
                (object)run.raiseOp?.name, run.raiseOp?.m_settings.m_raiseDelta, run.raiseOp?.m_settings.m_raiseRadius,
                (object)run.lowerOp?.name, run.lowerOp?.m_settings.m_raiseDelta, (object)run.lowerOp?.m_settings.m_raiseRadius));
            // The slope spot starts 30 m ahead and is used as it stands if the scan below finds no
            // spot that qualifies.
            Vector3 flat = o + fw * 14f, up = o + side * 16f, down = o - side * 16f, far = o - fw * 16f, stair = o + fw * 14f + side * 16f, slope = o + fw * 30f;
            float worst = 0;
            // The scan samples 48 points on a 32 m circle, one every 7.5 degrees.
            for (int q = 0; q < 48; q++)
            {
                float a = q * Mathf.PI * 2 / 48;
                Vector3 d = o + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * 32f;
                float h;
                // A point is skipped if sampling fails or if the ground lies less than 1 m above
                // water level.
                if (!SampleGround(d, out h) || h < ZoneSystem.instance.m_waterLevel + 1) continue;
                float hx, hz;
                SampleGround(d + Vector3.right * 2, out hx);
                SampleGround(d + Vector3.forward * 2, out hz);
                // Steepness is the larger height change over 2 m along x or z, divided by 2. For
                // example, h 10, hx 11 and hz 9.6 give max(1, 0.4) / 2 = 0.5 m per m.
                float steep = Mathf.Max(Mathf.Abs(hx - h), Mathf.Abs(hz - h)) / 2;
                // Of the spots below ArenaFlat, the steepest one is kept.
                if (steep > worst && steep < ArenaFlat) { worst = steep; slope = d; }
            }
            Line(string.Format("  slope spot: {0:0.00} m per m at {1:0},{2:0}", worst, slope.x, slope.z));
            // Three rounds of edits are made, with a 0.4 s pause after each round.
            for (int q = 0; q < 3; q++) { run.Bump(up, +1, 4f); run.Bump(down, -1, 4f); yield return W(0.4f); }
            float eh, el;
            SampleGround(up, out eh); SampleGround(down, out el);
            // The net change is measured against the generated height at the same x and z.
            Line(string.Format("  edited before: raised {0:+0.00;-0.00} m, lowered {1:+0.00;-0.00} m", eh - TreasureMaps.GenHeight(up.x, up.z, out Heightmap.Biome _, out float _), el - TreasureMaps.GenHeight(down.x, down.z, out Heightmap.Biome _, out float _)));
            var where = new[] { ("flat ground", flat), ("a slope", slope), ("ground raised before", up), ("ground lowered before", down), ("ground raised after", far), ("an old hanging chest", stair) };
            var recs = where.Select(delegate(ValueTuple<string, Vector3> z, int i) { return run.MakeRecord(z, i); }).ToArray();
            var caches = new TreasureMapCache[recs.Length];
            for (int q = 0; q < recs.Length; q++)
            {
                // A one-slot array stands in for an out parameter, which an iterator cannot take.
                // After the spawn step it holds the chest, or null if none was made.
                TreasureMapCache[] made = new TreasureMapCache[1];
                yield return SpawnChest(recs[q], made);
                caches[q] = made[0];
            }
            Ac(caches.All(delegate(TreasureMapCache z) { return z != null; }), string.Format("the chests are in the world: {0}/{1}", caches.Count(delegate(TreasureMapCache z) { return z != null; }), caches.Length));
            // If any chest is missing, the test cleans up and stops early.
            if (caches.Any(delegate(TreasureMapCache z) { return z == null; })) { Finish(p, run.made); yield break; }
            foreach (var c in caches) { run.Track(c); }
            yield return W(2f);
            // Only the first five chests are checked here. The sixth is checked after it has been
            // moved.
            for (int q = 0; q < 5; q++) { run.Check(where[q].Item1, caches[q]); }
            // The ground is raised after the chest exists; the chest has to rise with it.
            TreasureMapCache afterC = caches[4];
            // The lid height before the edit is the baseline.
            float groundAt = afterC.LidTop.y;
            for (int q = 0; q < 3; q++) { run.Bump(far, +1, 4f); yield return W(0.4f); }
            yield return W(1.5f);
            // The chest passes only if it rose more than ArenaBumpsMax.
            Ac(afterC.LidTop.y > groundAt + ArenaBumpsMax, string.Format("raised after: the chest rose {0:+0.00} m with the ground", afterC.LidTop.y - groundAt));
            run.Check("ground raised after", afterC);
            // A chest lifted clear of the ground, left hanging there.
            TreasureMapCache settleC = caches[5];
            // The chest moves up by the burial depth plus 1.5 m. Both the transform and the ZDO
            // get the new position, so that they agree.
            Vector3 high = settleC.LidTop + Vector3.up * (run.depth + 1.5f);
            settleC.transform.position = high;
            settleC.GetComponent<ZNetView>().GetZDO().SetPosition(high);
            float hid;
            SampleGround(high, out hid);
            // The chest's bottom is its position minus its Height, and it must sit above the
            // sampled ground.
            Ac(high.y - settleC.Height > hid, string.Format("the hanging chest's bottom is {0:0.00} m over the ground", high.y - settleC.Height - hid));
            yield return W(1.5f);
            run.Check("an old hanging chest", settleC);
            // A chest dug out with a pickaxe: it has to end up uncovered and know it is dug.
            TreasureMapCache upC = caches[0];
            // This is the terrain prefab the pickaxe spawns on hit. If any link is missing, it
            // stays null, the dig loop never runs and the check after it fails.
            GameObject pickaxe = ObjectDB.instance.GetItemPrefab("PickaxeAntler")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_spawnOnHitTerrain;
            TerrainOp.Settings pick = pickaxe != null ? pickaxe.GetComponent<TerrainOp>()?.m_settings : null;
            Line(string.Format("  pickaxe op {0}: level {1} raise {2} {3:0.00} r {4:0.0} smooth {5}",
                pickaxe?.name, pick?.m_level, pick?.m_raise, pick?.m_raiseDelta, pick?.m_raiseRadius, pick?.m_smooth));
            int digs;
            // The loop digs up to 30 times and stops as soon as the lid is exposed.
            for (digs = 0; digs < 30 && pickaxe != null && !upC.Exposed(); digs++)
            {
                Vector3 at = upC.LidTop;
                float h1;
                if (SampleGround(at, out h1)) at.y = h1;
                // Every third dig lands on the centre. The others land 0.45 m out at an angle that
                // turns by 2.1 radians each time, so the hole widens.
                Vector3 offset = new Vector3(Mathf.Sin(digs * 2.1f), 0, Mathf.Cos(digs * 2.1f)) * (digs % 3 == 0 ? 0f : 0.45f);
                Attack.SpawnOnHitTerrain(at + offset, pickaxe, p, 0f, null, null, false);
                yield return W(0.35f);
            }
            // This height is the reference for the check that the dug chest stays put within
            // LumClipMax.
            float levelDug = upC.LidTop.y;
            Ac(upC.Exposed() && upC.Dug, string.Format("after {0} pickaxe digs the lid is uncovered and the chest knows it is dug (cover {1:0.00})", digs, upC.Cover()));
            yield return W(3f);
            Ac(upC.Exposed() && Mathf.Abs(upC.LidTop.y - levelDug) < LumClipMax,
               string.Format("the dug chest stays uncovered where it was ({0:+0.00;-0.00} m, cover {1:0.00})",
                   upC.LidTop.y - levelDug, upC.Cover()));
            // Dig on under the chest; its bottom has to follow the floor down.
            for (int q = 0; q < 12; q++)
            {
                Vector3 at = upC.LidTop;
                float h;
                if (SampleGround(at, out h)) at.y = h;
                Attack.SpawnOnHitTerrain(at, pickaxe, p, 0f, null, null, false);
                yield return W(ArenaBumpsMax);
            }
            yield return W(1.5f);
            {
                float floor;
                SampleGround(upC.LidTop, out floor);
                // The bottom may sit up to 0.12 m below the floor and still pass.
                Ac(upC.LidTop.y - upC.Height >= floor - 0.12f && upC.Exposed(),
                    string.Format("dug from under: its bottom {0:+0.00;-0.00} m over the floor, the lid {1:0.00} m over it, still uncovered",
                        upC.LidTop.y - upC.Height - floor, upC.LidTop.y - floor));
            }
            Finish(p, run.made);
            yield return W(ArenaBumpsMax);
            Line("  tmapchest1205: " + (acBad == 0 ? "OK" : acBad.ToString() + " problem(s)"));
            // These are the errors collected since ErrStart.
            Line("  errors: " + ErrStop());
        }
    }
}
