/*
 * Drives a scripted eight-minute play loop as a coroutine, one step per frame, and reports how
 * frame times, gen-0 collections and the managed heap change from minute to minute. Each minute
 * repeats the same phases, chosen by the seconds into that minute: walking, fighting, inventory,
 * tree window, crafting, building and smelting. Frame statistics go into a SoakMinute that is
 * closed and stored each time a minute boundary passes. From 360 s on, PerfDeep hook timing is
 * switched on so the last two minutes carry per-hook timings. Player state and every spawned or
 * built object are restored or removed in a finally block before the per-minute lines and the
 * trend summary are written.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.UI;
using Splatform;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Runs the play cycle once a minute for eight minutes, tracking frame spikes,
        // collections and heap per minute, then reports the trend.
        private static IEnumerator SoakRun(Player p)
        {
            SoakScope state = new SoakScope();
            state.p = p;
            // ErrStart is paired with the ErrStop call that writes the last report line.
            ErrStart();
            Clear(state.p);
            Rows(Array.Empty<Mod>());
            // The god-mode flag is saved here so the finally block can restore it after the run
            // forces it on.
            bool god = state.p.InGodMode();
            state.p.SetGodMode(true);
            List<SoakMinute> minutes = new List<SoakMinute>();
            List<GameObject> spawned = new List<GameObject>();
            List<Character> foes = new List<Character>();
            List<GameObject> built = new List<GameObject>();
            state.said = new HashSet<string>();
            // home and fw are captured once, so every phase places things relative to the player's
            // starting spot and facing, even after the walk has moved the player.
            Vector3 home = state.p.transform.position;
            Vector3 fw = Fw(state.p);
            // Cross(up, forward) gives the horizontal right-hand axis; for forward (0,0,1) it is
            // (1,0,0). It spreads foes and walls side by side.
            Vector3 right = Vector3.Cross(Vector3.up, fw);
            ItemDrop.ItemData club = Give(state.p, "Club");
            if (club != null)
            {
                state.p.EquipItem(club, true);
            }
            // smelter stays null if spawning fails, and the smelting phase checks for that before
            // using it.
            Smelter smelter = null;
            try
            {
                // The smelter stands 6 m behind the starting point so it stays clear of the fight
                // and the walls in front.
                GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("smelter"), Ground(home - fw * 6f), Quaternion.LookRotation(fw));
                spawned.Add(go);
                go.GetComponent<Piece>()?.SetCreator(state.p.GetPlayerID(), PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
                smelter = go.GetComponent<Smelter>();
                if (smelter != null)
                {
                    // A short product time lets ore added in the smelting phase turn into bars
                    // within that same phase.
                    smelter.m_secPerProduct = 2f;
                }
            }
            catch (Exception e)
            {
                // A failed spawn is reported but does not end the run; only the smelting steps are
                // skipped.
                state.Report("smelter", e);
            }
            Traverse traverse = Traverse.Create(state.p);
            // The private m_noPlacementCost flag is read through Harmony's Traverse, forced true
            // for the run and put back in the finally block.
            bool noCost = traverse.Field("m_noPlacementCost").GetValue<bool>();
            traverse.Field("m_noPlacementCost").SetValue(true);
            float start = Time.realtimeSinceStartup;
            float angle = 0f;
            float nextSwing = 0f;
            // The gen-0 collection count is a running baseline; each closed minute stores the
            // difference and moves the baseline forward.
            int gcAt = GC.CollectionCount(0);
            // -1 never matches a real minute, so the first pass through the loop always counts as
            // a new minute.
            int minuteAt = -1;
            state.done = new HashSet<string>();
            state.deepMine = false;
            bool startedDeep = false;
            SoakMinute current = new SoakMinute();
            // This outer try has only a finally because C# forbids yield return inside a try that
            // has a catch. The per-step catch below therefore wraps everything except the yield.
            try
            {
                while (true)
                {
                    float elapsed = Time.realtimeSinceStartup - start;
                    float frameMs = Time.unscaledDeltaTime * 1000f;
                    // The first half second is left out of the frame counts, so the frame that
                    // starts the run does not count as a spike.
                    if (elapsed > 0.5f)
                    {
                        current.Frames++;
                        // The thresholds overlap, so a 250 ms frame counts in all three buckets
                        // and may also set Worst.
                        if (frameMs > 50f)
                        {
                            current.Over50++;
                        }
                        if (frameMs > 100f)
                        {
                            current.Over100++;
                        }
                        if (frameMs > 200f)
                        {
                            current.Over200++;
                        }
                        if (frameMs > current.Worst)
                        {
                            current.Worst = frameMs;
                        }
                    }
                    // The minute is closed once the whole minutes elapsed exceed the minutes
                    // stored. At 60.01 s, 1 > 0 closes minute 1. This check runs before the 480 s
                    // break, so minute 8 is still stored.
                    if ((int)(elapsed / 60f) > minutes.Count)
                    {
                        int gcNow = GC.CollectionCount(0);
                        current.Gc = gcNow - gcAt;
                        gcAt = gcNow;
                        // GetTotalMemory(false) reads the managed heap without forcing a
                        // collection, so the reading does not change the GC counts it sits beside.
                        current.Heap = GC.GetTotalMemory(false);
                        minutes.Add(current);
                        current = new SoakMinute();
                    }
                    if (elapsed >= 480f)
                    {
                        break;
                    }
                    // At 360 s the last two minutes begin. deepMine is set on every path here,
                    // including failure, so this block runs at most once.
                    if (!state.deepMine && elapsed >= 360f)
                    {
                        if (!PerfDeep.Running)
                        {
                            try
                            {
                                int hooks = PerfDeep.Start();
                                state.deepMine = true;
                                // startedDeep is true only when this run started PerfDeep and it
                                // hooked something. Only then does the end of the run stop it.
                                startedDeep = hooks > 0;
                                Line(string.Format("  timing {0} hooks from {1:0} s", hooks, elapsed));
                            }
                            catch (Exception e)
                            {
                                state.Report("PerfDeep", e);
                                state.deepMine = true;
                            }
                        }
                        else
                        {
                            state.deepMine = true;
                            // When FrameSpikes already started PerfDeep, this run uses its data
                            // and leaves it running afterwards.
                            Line("  PerfDeep is already running (FrameSpikes started it) - its report is used");
                        }
                    }
                    float sec = elapsed % 60f;
                    int minute = (int)(elapsed / 60f);
                    if (minute != minuteAt)
                    {
                        minuteAt = minute;
                        // state.done is emptied whenever the minute number changes, so each
                        // minute's cycle starts with a fresh set of step names.
                        state.done.Clear();
                    }
                    try
                    {
                        // Phase 1 lasts 20 s. Advancing at 0.2777778 rad/s moves about 5.56 rad
                        // around an 18 m circle, a little less than a full lap.
                        if (sec < 20f)
                        {
                            angle += 0.2777778f * Time.unscaledDeltaTime;
                            Vector3 pos = Ground(home + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 18f) + Vector3.up * 0.05f;
                            // (-sin, cos) is the derivative of the circle position, so the player
                            // faces along the walking direction.
                            Vector3 dir = new Vector3(-Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                            state.MoveTo(pos);
                            state.p.SetLookDir(dir, 0f);
                            state.p.transform.rotation = Quaternion.LookRotation(dir);
                        }
                        else if (sec < 30f)
                        {
                            // state.First gates the one-shot actions of each phase by name, while
                            // the swing code below runs on every frame of the 20–30 s window.
                            if (state.First("fight"))
                            {
                                state.MoveTo(Ground(home) + Vector3.up * 0.05f);
                                for (int i = 0; i < 3; i++)
                                {
                                    // Three foes spawn 3 m ahead, at offsets of -1.5, 0 and +1.5 m
                                    // along the right axis.
                                    Character foe = RcSpawn("Greydwarf", home + fw * 3f + right * (float)(i - 1) * 1.5f, -fw);
                                    if (foe != null)
                                    {
                                        foes.Add(foe);
                                        spawned.Add(foe.gameObject);
                                    }
                                }
                                if (club != null && !state.p.IsItemEquiped(club))
                                {
                                    state.p.EquipItem(club, true);
                                }
                            }
                            if (Time.realtimeSinceStartup >= nextSwing)
                            {
                                // Swings are spaced ArenaFlat seconds apart by wall-clock time,
                                // not once per frame.
                                nextSwing = Time.realtimeSinceStartup + ArenaFlat;
                                // Only foes that still exist and are alive are considered, and the
                                // nearest one is chosen by state.DistanceFrom.
                                Character target = foes.Where((Character f) => f != null && !f.IsDead()).OrderBy(state.DistanceFrom).FirstOrDefault();
                                if (target != null)
                                {
                                    Vector3 toTarget = target.transform.position - state.p.transform.position;
                                    toTarget.y = 0f;
                                    // The near-zero guard keeps a zero-length vector out of
                                    // normalize and LookRotation when the player stands on the
                                    // target.
                                    if (toTarget.sqrMagnitude > 0.01f)
                                    {
                                        state.p.SetLookDir(toTarget.normalized, 0f);
                                        state.p.transform.rotation = Quaternion.LookRotation(toTarget);
                                    }
                                    if (toTarget.magnitude > 2.2f)
                                    {
                                        // Beyond 2.2 m the player is moved to a point 1.6 m short
                                        // of the target along the flattened line between them.
                                        state.MoveTo(Ground(target.transform.position - toTarget.normalized * 1.6f) + Vector3.up * 0.05f);
                                    }
                                    state.p.StartAttack(null, false);
                                }
                            }
                        }
                        else if (sec < 35f)
                        {
                            if (state.First("foes gone"))
                            {
                                // Any foe still alive after the fight window is destroyed, and the
                                // list is cleared so the next minute's spawns start from empty.
                                foreach (Character foe in foes)
                                {
                                    if (foe != null)
                                    {
                                        ZNetScene.instance.Destroy(foe.gameObject);
                                    }
                                }
                                foes.Clear();
                            }
                            if (state.First("inv open"))
                            {
                                InventoryGui.instance?.Show(null, 1);
                            }
                            // The inventory stays open from 30 s to 33 s; the close step is keyed
                            // separately so it fires once within the window.
                            if (sec >= 33f && state.First("inv close"))
                            {
                                InventoryGui.instance?.Hide();
                            }
                        }
                        else if (sec < SweepRadius)
                        {
                            if (state.First("tree open"))
                            {
                                // Ensure runs before Instance is read, and both open and close
                                // check IsOpen, so a window the user already had open is not
                                // opened twice.
                                TreeWindow.Ensure();
                                TreeWindow window = TreeWindow.Instance;
                                if (window != null && !TreeWindow.IsOpen)
                                {
                                    window.Open();
                                }
                            }
                            if (sec >= 38f && state.First("tree close"))
                            {
                                TreeWindow window = TreeWindow.Instance;
                                if (window != null && TreeWindow.IsOpen)
                                {
                                    window.Close();
                                }
                            }
                        }
                        else if (sec < 45f)
                        {
                            // Crafting waits until 41 s, leaving about 3 s after the tree window
                            // closes at 38 s.
                            if (sec >= 41f && state.First("craft"))
                            {
                                InventoryGui gui = InventoryGui.instance;
                                Recipe recipe = ObjectDB.instance.m_recipes.FirstOrDefault((Recipe r) => r != null && r.m_item != null && r.m_item.name == "Club");
                                if (gui != null && recipe != null)
                                {
                                    Traverse guiTraverse = Traverse.Create(gui);
                                    for (int i = 0; i < 3; i++)
                                    {
                                        // DoCrafting reads its recipe, upgrade item, variant and
                                        // multi-craft flag from private InventoryGui fields. They
                                        // are set through Traverse before each of the three calls.
                                        guiTraverse.Field("m_craftRecipe").SetValue(recipe);
                                        guiTraverse.Field("m_craftUpgradeItem").SetValue(null);
                                        guiTraverse.Field("m_craftVariant").SetValue(0);
                                        guiTraverse.Field("m_multiCrafting").SetValue(false);
                                        AccessTools.Method(typeof(InventoryGui), "DoCrafting").Invoke(gui, new object[] { state.p });
                                    }
                                }
                                // ToArray takes a snapshot so items can be removed while
                                // iterating. The equipped club is kept by reference comparison,
                                // and every other item whose drop prefab is named Club is removed.
                                foreach (ItemDrop.ItemData item in state.p.GetInventory().GetAllItems().ToArray())
                                {
                                    if (item != club && item.m_dropPrefab != null && item.m_dropPrefab.name == "Club")
                                    {
                                        state.p.GetInventory().RemoveItem(item);
                                    }
                                }
                            }
                        }
                        else if (sec < 50f)
                        {
                            if (state.First("build"))
                            {
                                Piece piece = ZNetScene.instance.GetPrefab("wood_wall_half")?.GetComponent<Piece>();
                                if (piece != null)
                                {
                                    // The set of Pieces taken before placement lets the loop after
                                    // it pick out exactly the newly placed walls by difference.
                                    HashSet<Piece> before = new HashSet<Piece>(UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None));
                                    // Effects.InPlacement is set only around the three PlacePiece
                                    // calls, and the finally block clears it even if a placement
                                    // throws.
                                    Effects.InPlacement = true;
                                    try
                                    {
                                        for (int i = 0; i < 3; i++)
                                        {
                                            // Three half walls are placed 5 m ahead, 2.2 m apart
                                            // along the right axis, raised 0.1 m above the ground.
                                            state.p.PlacePiece(piece, Ground(home + fw * 5f + right * (float)(i - 1) * 2.2f) + Vector3.up * 0.1f, Quaternion.LookRotation(fw), false, false);
                                        }
                                    }
                                    finally
                                    {
                                        Effects.InPlacement = false;
                                    }
                                    foreach (Piece placed in UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None))
                                    {
                                        if (placed != null && !before.Contains(placed))
                                        {
                                            built.Add(placed.gameObject);
                                        }
                                    }
                                }
                            }
                            // Walls stand from 45 s to 48 s. Those with WearNTear are removed
                            // through it, and any others are destroyed through ZNetScene.
                            if (sec >= 48f && state.First("unbuild"))
                            {
                                foreach (GameObject go in built)
                                {
                                    if (go != null)
                                    {
                                        WearNTear wear = go.GetComponent<WearNTear>();
                                        if (wear != null)
                                        {
                                            wear.Remove(false);
                                        }
                                        else
                                        {
                                            ZNetScene.instance.Destroy(go);
                                        }
                                    }
                                }
                                built.Clear();
                            }
                        }
                        else
                        {
                            // The step name is checked first, so the smelt step is used up even
                            // when the smelter is missing. Three ore and six fuel go in through
                            // the smelter's own RPCs.
                            if (state.First("smelt") && smelter != null && smelter.m_nview != null && smelter.m_nview.IsValid())
                            {
                                for (int i = 0; i < 3; i++)
                                {
                                    smelter.m_nview.InvokeRPC("RPC_AddOre", "CopperOre", false);
                                }
                                for (int i = 0; i < 6; i++)
                                {
                                    smelter.m_nview.InvokeRPC("RPC_AddFuel");
                                }
                            }
                            // At 58 s, dropped items within 8 m of the smelter are removed.
                            // Ownership is claimed first, and then they are destroyed through
                            // ZNetScene.
                            if (sec >= 58f && state.First("bars gone") && smelter != null)
                            {
                                foreach (ItemDrop drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                                {
                                    if (drop != null && drop.m_nview != null && drop.m_nview.IsValid() && Vector3.Distance(drop.transform.position, smelter.transform.position) < 8f)
                                    {
                                        drop.m_nview.ClaimOwnership();
                                        ZNetScene.instance.Destroy(drop.gameObject);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // A failing step is reported with its second and the loop goes on, so one
                        // broken phase does not end the soak.
                        state.Report("cycle step at " + sec.ToString("0") + " s", e);
                    }
                    // yield return null gives one loop pass per rendered frame, which is what
                    // makes unscaledDeltaTime a per-frame measurement.
                    yield return null;
                }
            }
            finally
            {
                // Restoring the placement flag and god mode first means a throw during the cleanup
                // that follows cannot leave them changed.
                traverse.Field("m_noPlacementCost").SetValue(noCost);
                state.p.SetGodMode(god);
                try
                {
                    // UI closing is wrapped in empty catches so a failure there cannot stop the
                    // object cleanup below it.
                    if (TreeWindow.IsOpen)
                    {
                        TreeWindow.Instance.Close();
                    }
                }
                catch
                {
                }
                try
                {
                    InventoryGui.instance?.Hide();
                }
                catch
                {
                }
                foreach (GameObject go in built)
                {
                    if (go != null)
                    {
                        ZNetScene.instance.Destroy(go);
                    }
                }
                // Networked objects are claimed and destroyed through ZNetScene; objects without a
                // valid ZNetView are destroyed locally.
                foreach (GameObject go in spawned)
                {
                    if (go != null)
                    {
                        ZNetView view = go.GetComponent<ZNetView>();
                        if (view != null && view.IsValid())
                        {
                            view.ClaimOwnership();
                            ZNetScene.instance.Destroy(go);
                        }
                        else
                        {
                            UnityEngine.Object.Destroy(go);
                        }
                    }
                }
                state.MoveTo(Ground(home) + Vector3.up * 0.05f);
            }
            // The starting heap for the trend line comes from minute 1 even when the trend covers
            // only later minutes.
            long firstHeap = minutes.Count > 0 ? minutes[0].Heap : 0L;
            for (int i = 0; i < minutes.Count; i++)
            {
                SoakMinute m = minutes[i];
                // fps is Frames divided by 60, taken as the length of a minute. A minute is
                // labelled as hook-timed when it starts at or after 360 s, which is minutes 7 and
                // 8. Heap is shown in whole MB by integer division.
                Line(string.Format("  minute {0}{1}: frames {2} ({3:0} fps), over 50 ms {4}, over 100 ms {5}, over 200 ms {6}, worst {7:0} ms, GC +{8}, mono heap {9} MB", i + 1, state.deepMine && i * 60f >= 360f ? " (hooks timed)" : "", m.Frames, m.Frames / 60f, m.Over50, m.Over100, m.Over200, m.Worst, m.Gc, m.Heap / 1048576L));
            }
            // The trend covers the minutes state.InDeepMine selects and needs at least four, so
            // that the first-two and last-two averages do not overlap.
            List<SoakMinute> trend = minutes.Where(state.InDeepMine).ToList();
            if (trend.Count >= 4)
            {
                float spikesStart = (trend[0].Over100 + trend[1].Over100) / 2f;
                // The first two and last two minutes are averaged. Over-100 ms counts of 3,5 at
                // the start and 6,9 at the end give 4 -> 7.5, which exceeds 4 + 2 and reads
                // GROWING.
                float spikesEnd = (trend[trend.Count - 1].Over100 + trend[trend.Count - 2].Over100) / 2f;
                float gcStart = (trend[0].Gc + trend[1].Gc) / 2f;
                float gcEnd = (trend[trend.Count - 1].Gc + trend[trend.Count - 2].Gc) / 2f;
                Line(string.Format("  trend: frames over 100 ms per minute {0:0.#} at the start -> {1:0.#} at the end ({2}); GC per minute {3:0.#} -> {4:0.#}; heap {5} -> {6} MB", spikesStart, spikesEnd, spikesEnd > spikesStart + 2f ? "GROWING" : "not growing", gcStart, gcEnd, firstHeap / 1048576L, trend[trend.Count - 1].Heap / 1048576L));
            }
            Line("  FrameSpikes: " + FrameSpikes.Line());
            if (PerfDeep.Running)
            {
                try
                {
                    // The multi-line PerfDeep reports are indented by replacing each newline, so
                    // every row lines up under the soak output.
                    Line("  hooks by their slowest call: " + PerfDeep.Report(15, true).Replace("\n", "\n  "));
                    Line("  hooks by total time: " + PerfDeep.Report(10, false).Replace("\n", "\n  "));
                }
                catch (Exception e)
                {
                    Line("  ! PerfDeep report threw " + e.Message);
                }
                // PerfDeep is stopped only if this run started it with hooks; an instance started
                // by FrameSpikes is left running.
                if (startedDeep)
                {
                    PerfDeep.Stop();
                }
            }
            Line("  soak: done, " + minutes.Count.ToString() + " minute(s)");
            Line("  errors: " + ErrStop());
        }
    }
}
