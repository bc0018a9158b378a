/*
 * Runs an eight-minute soak as a coroutine that yields once per frame, driving the player through
 * a fixed one-minute cycle chosen by the seconds into the current minute. Every frame feeds the
 * spike counters of the open SoakMinute, and each full minute is closed with its
 * garbage-collection delta and heap size. From 360 s on, PerfDeep hook timing is switched on, or
 * an already running timer is reused. A finally block restores god mode and the placement-cost flag, closes the
 * UI and destroys everything spawned or built. Afterwards it prints one line per minute, an
 * early-versus-late trend, and the PerfDeep reports.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // A timed in-game test of the stability of the new systems. Every minute runs one cycle:
    // walking, a club fight against grey dwarfs, opening the inventory, opening the mod's window,
    // crafting through the game's own code (never the recipe list directly), placing base pieces,
    // removing them, and smelting copper, then deleting what the smelter dropped. From 360 s on,
    // PerfDeep times the hooks to name the spikes that still cost.
    public static partial class SelfTest
    {
        private static IEnumerator SoakStep(Player p)
        {
            // Eight minutes of the mixed cycle.
            const float duration = 480f;
            // ErrStart here is paired with ErrStop in the final report line, so everything between
            // them falls inside one error window.
            ErrStart();
            Clear(p);
            Rows();
            // God mode keeps the player alive through the greydwarf fights for the whole run.
            bool godWas = p.InGodMode();
            p.SetGodMode(true);

            // minutes gets one closed SoakMinute per elapsed minute; spawned and built are the
            // objects the finally block must clean up; foes holds only the current fight's
            // greydwarfs.
            var minutes = new List<SoakMinute>();
            var spawned = new List<GameObject>();
            var foes = new List<Character>();
            var built = new List<GameObject>();
            var said = new HashSet<string>();
            Vector3 home = p.transform.position;
            // home, fw and side are fixed once, so every spawn, wall and the smelter land at the
            // same spots in every cycle.
            Vector3 fw = Fw(p);
            // The cross product of up and fw is a horizontal vector at right angles to fw, used to
            // spread spawns and walls sideways.
            Vector3 side = Vector3.Cross(Vector3.up, fw);
            ItemDrop.ItemData club = Give(p, "Club");
            if (club != null) p.EquipItem(club);

            Smelter smelter = null;
            try
            {
                // The smelter is placed 6 m behind the start point, away from the walls 5 m ahead
                // and the fight 3 m ahead; if this fails it is logged, smelter stays null, and the
                // smelt steps are skipped by their null checks.
                var go = UnityEngine.Object.Instantiate<GameObject>(ZNetScene.instance.GetPrefab("smelter"),
                    Ground(home - fw * 6f), Quaternion.LookRotation(fw));
                spawned.Add(go);
                go.GetComponent<Piece>()?.SetCreator(p.GetPlayerID(), Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
                smelter = go.GetComponent<Smelter>();
                // Two seconds per product makes the ore smelt within the smelt window instead of
                // after it.
                if (smelter != null) smelter.m_secPerProduct = 2f;
            }
            catch (Exception e) { ErrWorldInit("smelter", e); }

            var ptr = Traverse.Create(p);
            // The current value is saved so the finally block can restore it, since free placement
            // is forced on for the whole run.
            bool noCostWas = ptr.Field("m_noPlacementCost").GetValue<bool>();
            ptr.Field("m_noPlacementCost").SetValue(true);

            float t0 = Time.realtimeSinceStartup;
            float walkAngle = 0f;
            float lookAt = 0f;
            // gc0 is the generation-0 collection count at the last minute boundary; each closed
            // minute stores the difference and moves gc0 forward.
            int gc0 = System.GC.CollectionCount(0);
            int lastMinute = -1;
            // done and deepMine are shared static fields, so they are reset at the start of every
            // run.
            done = new HashSet<string>();
            deepMine = false;
            // True only when this run itself started PerfDeep with at least one hook, which
            // decides whether it is stopped at the end.
            bool deepPerfOwned = false;
            var cur = new SoakMinute();
            try
            {
            while (true)
            {
                float e = Time.realtimeSinceStartup - t0;
                float msF = Time.unscaledDeltaTime * 1000f;
                if (e > 0.5f) // The first half second carries the old framing; it would poison the spike count
                {
                    cur.Frames++;
                    if (msF > 50f) cur.Over50++;
                    if (msF > 100f) cur.Over100++;
                    if (msF > 200f) cur.Over200++;
                    if (msF > cur.Worst) cur.Worst = msF;
                }
                // A minute is closed once the whole-minute index passes the number already stored:
                // at e = 60.1 the index is 1 while the count is 0, so minute one is added; at e =
                // 480 the eighth minute is closed before the loop breaks.
                int minute = (int)(e / 60f);
                if (minutes.Count < minute)
                {
                    int gc = System.GC.CollectionCount(0);
                    cur.Gc = gc - gc0;
                    gc0 = gc;
                    // false means the heap is read without forcing a collection, so the reading
                    // does not itself cause a pause.
                    cur.Heap = System.GC.GetTotalMemory(false);
                    minutes.Add(cur);
                    cur = new SoakMinute();
                }
                if (e >= duration) break;
                // From 360 s on, the spikes are named: switch the timer on there.
                if (!deepMine && e >= 360f)
                {
                    // If another caller already runs the timer, it is reused but not owned, so it
                    // is not stopped at the end.
                    if (PerfDeep.Running)
                    {
                        deepMine = true;
                        Line("  PerfDeep is already running (FrameSpikes started it) - its report is used");
                    }
                    else
                    {
                        try
                        {
                            int hooks = PerfDeep.Start();
                            deepMine = true;
                            deepPerfOwned = hooks > 0;
                            Line($"  timing {hooks} hooks from {e:0} s");
                        }
                        catch (Exception ex) { ErrWorldInit("PerfDeep", ex); deepMine = true; }
                    }
                }
                float c = e % 60f;
                int m = (int)(e / 60f);
                // done is emptied whenever the minute index changes, so each cycle starts with an
                // empty set.
                if (m != lastMinute) { lastMinute = m; done.Clear(); }
                try
                {
                    if (c < 20f) // Walk a slow circle and look where you walk.
                    {
                        // At 0.2777778 rad/s over 20 s the angle moves about 5.56 rad, a little
                        // short of a full turn; it is never reset, so each minute goes on from
                        // where the last walk stopped on the 18 m circle.
                        walkAngle += 0.2777778f * Time.unscaledDeltaTime;
                        Vector3 pos = Ground(home + new Vector3(Mathf.Cos(walkAngle), 0f, Mathf.Sin(walkAngle)) * 18f) + Vector3.up * 0.05f;
                        // This is the derivative of (cos, 0, sin), the tangent in the direction of
                        // growing angle, so the player faces where it walks.
                        Vector3 look = new Vector3(-Mathf.Sin(walkAngle), 0f, Mathf.Cos(walkAngle));
                        MoveTo(p, pos);
                        p.SetLookDir(look, 0f);
                        p.transform.rotation = Quaternion.LookRotation(look);
                    }
                    else if (c < 30f)
                    {
                        if (Once("fight"))
                        {
                            MoveTo(p, Ground(home) + Vector3.up * 0.05f);
                            for (int i = 0; i < 3; i++)
                            {
                                // Three greydwarfs, 3 m ahead of home at side offsets -1.5, 0 and
                                // 1.5 m, spawned facing back toward the player.
                                Character gd = RcSpawn("Greydwarf", home + fw * 3f + side * (i - 1) * 1.5f, -fw);
                                if (gd != null) { foes.Add(gd); spawned.Add(gd.gameObject); }
                            }
                            // The club is put back if it is no longer in the hands.
                            if (club != null && !p.IsItemEquiped(club)) p.EquipItem(club);
                        }
                        if (Time.realtimeSinceStartup >= lookAt)
                        {
                            // Retargeting and attacking happen only once every ArenaFlat seconds,
                            // not every frame.
                            lookAt = Time.realtimeSinceStartup + ArenaFlat;
                            var target = foes.Where(f => f != null && !f.IsDead()).OrderBy(f => Vector3.Distance(f.transform.position, p.transform.position)).FirstOrDefault();
                            if (target != null)
                            {
                                Vector3 to = target.transform.position - p.transform.position; to.y = 0f;
                                if (to.sqrMagnitude > 0.01f) { p.SetLookDir(to.normalized); p.transform.rotation = Quaternion.LookRotation(to); }
                                // Farther than 2.2 m, the player is moved to 1.6 m from the
                                // nearest live target on the line toward it, inside club reach.
                                if (to.magnitude > 2.2f) MoveTo(p, Ground(target.transform.position - to.normalized * 1.6f) + Vector3.up * 0.05f);
                                p.StartAttack(null, false);
                            }
                        }
                    }
                    else if (c < 35f)
                    {
                        if (Once("foes gone"))
                        {
                            // Foes still alive at 30 s are destroyed, so no fight carries into the
                            // next cycle.
                            foreach (Character f in foes) if (f != null) ZNetScene.instance.Destroy(f.gameObject);
                            foes.Clear();
                        }
                        if (Once("inv open")) if (InventoryGui.instance != null) InventoryGui.instance.Show(null);
                        // The inventory stays open for about 3 s, from 30 s to 33 s into the
                        // minute.
                        if (c >= 33f && Once("inv close")) if (InventoryGui.instance != null) InventoryGui.instance.Hide();
                    }
                    else if (c < 40f)
                    {
                        if (Once("tree open"))
                        {
                            UI.TreeWindow.Ensure();
                            var w = UI.TreeWindow.Instance;
                            // The IsOpen checks keep Open and Close from being called on a window
                            // already in that state.
                            if (w != null && !UI.TreeWindow.IsOpen) w.Open();
                        }
                        if (c >= 38f && Once("tree close"))
                        {
                            var w = UI.TreeWindow.Instance;
                            if (w != null && UI.TreeWindow.IsOpen) w.Close();
                        }
                    }
                    else if (c < 45f)
                    {
                        if (c >= 41f && Once("craft")) // Through the game's own code, so the recipe checks and the tab do what they do for the player
                        {
                            InventoryGui gui = InventoryGui.instance;
                            Recipe club_r = ObjectDB.instance.m_recipes.FirstOrDefault(r => r != null && r.m_item != null && r.m_item.name == "Club");
                            if (gui != null && club_r != null)
                            {
                                var tgt = Traverse.Create(gui);
                                for (int i = 0; i < 3; i++)
                                {
                                    // All four private fields are set before every call, so each
                                    // of the three DoCrafting calls starts from the same crafting
                                    // state whatever the previous call left.
                                    tgt.Field("m_craftRecipe").SetValue(club_r);
                                    tgt.Field("m_craftUpgradeItem").SetValue(null);
                                    tgt.Field("m_craftVariant").SetValue(0);
                                    tgt.Field("m_multiCrafting").SetValue(false);
                                    AccessTools.Method(typeof(InventoryGui), "DoCrafting").Invoke(gui, new object[] { p });
                                }
                            }
                            // What was crafted is removed; the equipped club is kept by reference.
                            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems().ToArray())
                                if (it != club && it.m_dropPrefab != null && it.m_dropPrefab.name == "Club") p.GetInventory().RemoveItem(it);
                        }
                    }
                    else if (c < 50f)
                    {
                        if (Once("build"))
                        {
                            var pc = ZNetScene.instance.GetPrefab("wood_wall_half")?.GetComponent<Piece>();
                            if (pc != null)
                            {
                                // Pieces present before placing are recorded, and any Piece found
                                // afterwards but not in this set is taken as built by this step.
                                HashSet<Piece> before = new HashSet<Piece>(UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None));
                                // The flag is reset in finally, so a throwing PlacePiece cannot
                                // leave it on for the rest of the run.
                                Effects.InPlacement = true;
                                try
                                {
                                    for (int i = 0; i < 3; i++)
                                        p.PlacePiece(pc, Ground(home + fw * 5f + side * (i - 1) * 2.2f) + Vector3.up * 0.1f, Quaternion.LookRotation(fw), false, false);
                                }
                                finally { Effects.InPlacement = false; }
                                foreach (Piece created in UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None))
                                    if (created != null && !before.Contains(created)) built.Add(created.gameObject);
                            }
                        }
                        if (c >= 48f && Once("unbuild"))
                        {
                            foreach (GameObject pc in built)
                            {
                                if (pc != null)
                                {
                                    WearNTear wnt = pc.GetComponent<WearNTear>();
                                    // Pieces with WearNTear go through its Remove; others are
                                    // network-destroyed directly.
                                    if (wnt != null) wnt.Remove(false); else ZNetScene.instance.Destroy(pc);
                                }
                            }
                            // Clearing here means the finally block only destroys pieces this step
                            // did not already remove.
                            built.Clear();
                        }
                    }
                    else
                    {
                        if (Once("smelt") && smelter != null && smelter.m_nview != null && smelter.m_nview.IsValid())
                        {
                            // Three copper ore and six fuel go in through the smelter's own RPCs,
                            // as a player's use would.
                            for (int i = 0; i < 3; i++) smelter.m_nview.InvokeRPC("RPC_AddOre", new object[] { "CopperOre", false });
                            for (int i = 0; i < 6; i++) smelter.m_nview.InvokeRPC("RPC_AddFuel");
                        }
                        if (c >= 58f && Once("bars gone") && smelter != null)
                        {
                            // At 58 s every item drop within 8 m of the smelter is claimed and
                            // destroyed, so bars do not pile up across minutes.
                            foreach (ItemDrop drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                                if (drop != null && drop.m_nview != null && drop.m_nview.IsValid() && Vector3.Distance(drop.transform.position, smelter.transform.position) < 8f)
                                { drop.m_nview.ClaimOwnership(); ZNetScene.instance.Destroy(drop.gameObject); }
                        }
                    }
                }
                catch (Exception ex) { ErrWorldInit("cycle step at " + c.ToString("0") + " s", ex); }
                yield return null;
            }
            }
            finally
            {
                // The finally runs when the loop breaks or an exception escapes it, and puts back
                // the saved placement-cost flag first.
                ptr.Field("m_noPlacementCost").SetValue(noCostWas);
                p.SetGodMode(godWas);
                // Each UI close has its own empty catch, so a failure in one still lets the object
                // cleanup below run.
                try { if (UI.TreeWindow.IsOpen) UI.TreeWindow.Instance.Close(); } catch { }
                try { InventoryGui.instance?.Hide(); } catch { }
                foreach (GameObject pc in built) if (pc != null) ZNetScene.instance.Destroy(pc);
                foreach (GameObject go in spawned)
                {
                    if (go == null) continue;
                    var nv = go.GetComponent<ZNetView>();
                    // Networked objects are claimed before being destroyed through ZNetScene;
                    // anything without a valid ZNetView is destroyed through Unity directly.
                    if (nv != null && nv.IsValid()) { nv.ClaimOwnership(); ZNetScene.instance.Destroy(go); }
                    else UnityEngine.Object.Destroy(go);
                }
                MoveTo(p, Ground(home) + Vector3.up * 0.05f);
            }

            // One line per minute, so a climb across the run is visible rather than guessed at.
            long heapFirst = minutes.Count > 0 ? minutes[0].Heap : 0;
            for (int i = 0; i < minutes.Count; i++)
            {
                var s = minutes[i];
                // Frames divided by 60 gives the minute's mean fps; minutes with index 6 and 7
                // (from 360 s) are marked as timed when the timer ran; heap is shown in whole
                // megabytes by integer division.
                Line($"  minute {i + 1}{(deepMine && i * 60f >= 360f ? " (hooks timed)" : "")}: frames {s.Frames} ({s.Frames / 60f:0} fps), over 50 ms {s.Over50}, over 100 ms {s.Over100}, over 200 ms {s.Over200}, worst {s.Worst:0} ms, GC +{s.Gc}, mono heap {s.Heap / 1048576} MB");
            }
            // Whether a minute gets worse the later it is: the mean over 100 ms of the first two and
            // of the last two, against the garbage collections and the heap at both ends.
            var sample = minutes.Where(InTrend).ToList();
            if (sample.Count >= 4)
            {
                float early = (sample[0].Over100 + sample[1].Over100) / 2f;
                float late = (sample[sample.Count - 1].Over100 + sample[sample.Count - 2].Over100) / 2f;
                float gcEarly = (sample[0].Gc + sample[1].Gc) / 2f;
                float gcLate = (sample[sample.Count - 1].Gc + sample[sample.Count - 2].Gc) / 2f;
                // GROWING needs the late mean to exceed the early one by more than two frames:
                // early 1.0 and late 3.5 is growing, early 1.0 and late 2.5 is not; heapFirst
                // comes from the first minute overall, not from the filtered sample.
                Line($"  trend: frames over 100 ms per minute {early:0.#} at the start -> {late:0.#} at the end ({(late > early + 2f ? "GROWING" : "not growing")}); GC per minute {gcEarly:0.#} -> {gcLate:0.#}; heap {heapFirst / 1048576} -> {sample[sample.Count - 1].Heap / 1048576} MB");
            }
            Line("  FrameSpikes: " + FrameSpikes.Line());
            if (PerfDeep.Running)
            {
                // The slowest harmony hooks, as the timer measured them.
                try
                {
                    // Multi-line reports are re-indented so each row lines up under the two-space
                    // prefix of the other lines.
                    Line("  hooks by their slowest call: " + PerfDeep.Report(15, true).Replace("\n", "\n  "));
                    Line("  hooks by total time: " + PerfDeep.Report(10, false).Replace("\n", "\n  "));
                }
                catch (Exception e) { Line("  ! PerfDeep report threw " + e.Message); }
                // A timer reused from another caller, or started with no hooks, keeps running
                // after this test.
                if (deepPerfOwned) PerfDeep.Stop(); // Stopped only when this test started it
            }
            Line($"  soak: done, {minutes.Count} minute(s)");
            Line("  errors: " + ErrStop());
            yield break;
        }
    }
}
