/*
 * Three coroutine self-tests on the partial SelfTest class drive live game state and report
 * through Line. EyeBetweenWorldsRun waits for the passive tree to stop growing, rolls and sockets
 * the jewel, checks which hidden nodes and tree portals open and link up, takes screenshots,
 * removes the jewel and checks that everything reverts, then compares unique drop pools with and
 * without a monolith siege before writing its log and quitting the application. PowerAltarsKnown
 * fakes boss kills near a power altar and checks which altars become known and pinned, restoring
 * the player's saved altar data afterwards. RuneInChest applies a rune to jewels by different
 * paths and compares in-memory rarity with the rarity that survives a save and reload.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Each step yields so it can run as a Unity coroutine; results gather in sb and fails,
        /// which the closing lines turn into a summary, an optional file and an application quit.
        /// </summary>
        private static IEnumerator EyeBetweenWorldsRun(Player p)
        {
            StringBuilder sb = new StringBuilder();
            int fails = 0;
            string target = null;

            // Every line goes both to the buffer written to Out at the end and to the live Line
            // output.
            void Log(string line)
            {
                sb.AppendLine(line);
                Line(line);
            }

            // A failed check only raises fails and logs a FAIL row; the run continues, so later
            // checks still execute and the summary counts every failure.
            void Check(string name, bool ok, string detail)
            {
                if (!ok)
                {
                    fails++;
                }
                Log((ok ? "  PASS " : "  FAIL ") + name + ": " + detail);
            }

            // God mode is attempted, and any exception it throws is swallowed so the test still
            // runs.
            try
            {
                p.SetGodMode(true);
            }
            catch
            {
            }

            // Polls every half second until the node count has stayed the same for 6 seconds (12
            // unchanged polls) or 60 seconds have passed. lastCount starts at -1, so the first
            // poll always counts as a change. Example: if the count last changes at 3 s, still
            // reaches 6 at 9 s and the loop ends.
            int lastCount = -1;
            float still = 0f;
            float waited = 0f;
            while (waited < 60f && still < 6f)
            {
                yield return new WaitForSecondsRealtime(0.5f);
                int count = Tree.Nodes.Count;
                if (count != lastCount)
                {
                    lastCount = count;
                    still = 0f;
                }
                else
                {
                    still += 0.5f;
                }
                waited += 0.5f;
            }

            Progress progress = Progress.Current;
            List<string> portals = Rifts.Targets();
            Log("tree portals: " + string.Join(AgComma, portals.Select(id => id + " «" + Tree.Nodes[id].Title + "»")));

            // The jewel is forced to Unique before rolling; the Ref of its rift affix names the
            // tree portal it should open.
            ItemDrop.ItemData item = Give(p, "PT_Jewel_EyeBetweenWorlds");
            Rarity.Set(item, ItemRarity.Unique);
            LootAffixes.EnsureRolled(item, false);
            LootAffixes.Rolled rift = LootAffixes.Of(item).FirstOrDefault(r => r.Id == LootAffixes.JewelRiftTo.Id);
            target = rift != null ? rift.Ref : null;
            Check("rolled a tree portal", target != null && portals.Contains(target), "line «" + (rift?.Def?.Line(rift, false) ?? AgNone) + "»");

            Jewels.Kind kind = Jewels.All.FirstOrDefault(k => k.Id == "PT_Jewel_EyeBetweenWorlds");
            Check("one per tree", kind != null && kind.LimitOf == 1, "limit " + (kind?.LimitOf ?? -1));

            // Takes the socket with the smallest Id among those linked to at least one jewel-slot
            // node, so the same socket is picked on each run.
            Node socket = Tree.Nodes.Values
                .Where(n => n.Size == NodeSize.Socket && n.Links.Any(l => Tree.Nodes.TryGetValue(l, out Node linked) && JewelReveal.IsJewelSlot(linked)))
                .OrderBy(n => n.Id)
                .FirstOrDefault();
            // Without a socket or a rolled target, nothing is placed and the run goes straight to
            // the summary.
            if (socket == null || target == null)
            {
                Check("socket with hidden nodes", false, AgNone);
            }
            else
            {
                // Remembers the prior allocation so cleanup removes only an allocation this test
                // added.
                bool wasAllocated = progress.Allocated.Contains(socket.Id);
                progress.Allocated.Add(socket.Id);
                Jewels.Gem gem = Jewels.Gem.Of(item);
                // The item leaves the inventory before it is placed, so the jewel sits only in the
                // socket.
                p.GetInventory().RemoveItem(item);
                Jewels.Place(p, socket.Id, gem, true);
                JewelReveal.AfterSocketChange();
                yield return new WaitForSecondsRealtime(0.5f);

                // Searches the whole tree for a Portal-sized jewel slot; the next checks confirm
                // it is the one linked to this socket.
                Node gate = Tree.Nodes.Values.FirstOrDefault(n => JewelReveal.IsJewelSlot(n) && n.Size == NodeSize.Portal);
                Jewels.Gem placed = Jewels.GemIn(p, socket.Id);
                Log(string.Format("  socket {0}: gem {1}, rift rows {2}, hidden neighbours {3}",
                    socket.Id,
                    placed?.Kind?.Id,
                    placed?.Affixes.Count(r => r.Id == LootAffixes.JewelRiftTo.Id),
                    string.Join(",", socket.Links.Where(l => Tree.Nodes.TryGetValue(l, out Node linked) && JewelReveal.IsJewelSlot(linked)))));

                List<string> others = portals.Where(id => id != target).ToList();
                Check("a hidden node became a portal",
                    gate != null && gate.Links.Contains(socket.Id) && !JewelReveal.Concealed(gate) && Tree.Portals.Contains(gate.Id),
                    gate != null ? gate.Id + " «" + gate.Title + "», visible " + !JewelReveal.Concealed(gate) : AgNone);
                Check("the named tree portal opened",
                    !JewelReveal.Concealed(Tree.Nodes[target]) && gate != null && Tree.Around(gate).Contains(target),
                    target + " visible " + !JewelReveal.Concealed(Tree.Nodes[target]));
                Check("the other tree portals stay hidden",
                    others.All(o => JewelReveal.Concealed(Tree.Nodes[o])),
                    string.Join(AgComma, others.Select(o => o + " hidden " + JewelReveal.Concealed(Tree.Nodes[o]))));

                // Requires links in both directions between gate and target, plus gate to socket;
                // outOfReach requires every other portal to be outside the visible area.
                bool linkedUp = gate != null && Tree.Around(gate).Contains(socket.Id) && Tree.Around(gate).Contains(target) && Tree.Around(Tree.Nodes[target]).Contains(gate.Id);
                bool outOfReach = others.All(o => !TreeAreas.Visible(Tree.Nodes[o]));
                Check("way: socket -> stone's portal -> named portal", linkedUp & outOfReach, string.Format("linked {0}, other portals out of reach {1}", linkedUp, outOfReach));

                if (gate != null)
                {
                    // Opens the window if closed, centres it on the gate, then on the target,
                    // waiting before each capture. Screenshot names drop Out's extension, e.g. Out
                    // "logs/run.txt" gives "logs/run-gate.png" and "logs/run-target.png".
                    TreeWindow.Ensure();
                    if (!TreeWindow.IsOpen)
                    {
                        TreeWindow.Instance.Toggle();
                    }
                    yield return new WaitForSecondsRealtime(1f);
                    TreeWindow.Instance.ShowAt(gate.Pos, LumShare);
                    yield return new WaitForSecondsRealtime(2.5f);
                    string shot = string.IsNullOrEmpty(Out) ? Path.Combine(Paths.ConfigPath, "pov-eyerift") : Path.ChangeExtension(Out, null);
                    ScreenCapture.CaptureScreenshot(shot + "-gate.png");
                    yield return new WaitForSecondsRealtime(0.6f);
                    TreeWindow.Instance.ShowAt(Tree.Nodes[target].Pos, LumShare);
                    yield return new WaitForSecondsRealtime(2.5f);
                    ScreenCapture.CaptureScreenshot(shot + "-target.png");
                    yield return new WaitForSecondsRealtime(0.6f);
                    TreeWindow.Instance.Toggle();
                    // Removing the jewel and refreshing again should undo every change the
                    // socketing made.
                    Jewels.TakeOut(p, socket.Id);
                    JewelReveal.AfterSocketChange();
                    yield return new WaitForSecondsRealtime(0.5f);

                    // After removal the gate must lose its Portal size and both gate and target
                    // must be hidden and unallocated.
                    Check("taken out: all back",
                        gate.Size != NodeSize.Portal && JewelReveal.Concealed(gate) && JewelReveal.Concealed(Tree.Nodes[target]) && !progress.Allocated.Contains(gate.Id) && !progress.Allocated.Contains(target),
                        string.Format("gate size {0}, gate hidden {1}, target hidden {2}, still allocated {3}/{4}",
                            gate.Size,
                            JewelReveal.Concealed(gate),
                            JewelReveal.Concealed(Tree.Nodes[target]),
                            progress.Allocated.Contains(gate.Id),
                            progress.Allocated.Contains(target)));
                    if (!wasAllocated)
                    {
                        progress.Allocated.Remove(socket.Id);
                    }
                    progress.AfterChange();

                    // The two contexts differ only in Monolith, so any difference between the
                    // pools comes from the siege flag.
                    LootDrops.Context siege = new LootDrops.Context { Source = "creature", Level = 100, Biome = "Plains", Gate = p, Monolith = true };
                    LootDrops.Context ordinary = new LootDrops.Context { Source = "creature", Level = 100, Biome = "Plains", Gate = p };
                    bool inSiege = LootDrops.UniquePool(siege).Any(u => u.Id == "PT_Jewel_EyeBetweenWorlds");
                    bool inOrdinary = LootDrops.UniquePool(ordinary).Any(u => u.Id == "PT_Jewel_EyeBetweenWorlds");
                    Check("drops only in a monolith siege", inSiege && !inOrdinary, string.Format("siege pool {0}, ordinary pool {1}", inSiege, inOrdinary));
                }
                else
                {
                    // Same cleanup as above, without screenshots or the drop-pool check, when no
                    // gate was found.
                    Jewels.TakeOut(p, socket.Id);
                    JewelReveal.AfterSocketChange();
                    if (!wasAllocated)
                    {
                        progress.Allocated.Remove(socket.Id);
                    }
                    progress.AfterChange();
                }
            }

            // Every path that reaches here ends the application, even when checks failed; the file
            // is written only when Out is set.
            Log(fails == 0 ? "ALL PASS" : fails + " FAIL");
            if (!string.IsNullOrEmpty(Out))
            {
                File.WriteAllText(Out, sb.ToString());
            }
            yield return new WaitForSecondsRealtime(1f);
            Application.Quit();
        }

        private static IEnumerator PowerAltarsKnown(Player p)
        {
            KnownPlaces places = KnownPlaces.PowerAltars;
            float waited = 0f;
            // waited counts one-second polls, so the wait gives up after about 25 polls with no
            // altars.
            while (PowerAltar.Placed().Count == 0 && waited < 25f)
            {
                yield return W(1f);
                waited++;
            }

            List<Vector3> altars = PowerAltar.Placed();
            Line("  t1089 altars of power known to the map: " + altars.Count + " (expected > 0)");
            if (altars.Count == 0)
            {
                yield break;
            }

            // Keeps the player's saved altar data; the finally block restores it, or clears the
            // list again if there was none.
            p.m_customData.TryGetValue("pt_power_altars", out string saved);
            try
            {
                places.Forget(p);
                WorldGenerator world = WorldGenerator.instance;
                string boss = null;
                Vector3 first = altars[0];
                // The boss == null guard keeps only the first match: the first altar in list order
                // lying in any boss biome, paired with the first boss entry for that biome.
                foreach (Vector3 altar in altars)
                {
                    foreach (KeyValuePair<string, Heightmap.Biome> pair in PowerAltar.BossBiome)
                    {
                        if (boss == null && world.GetBiome(altar) == pair.Value)
                        {
                            boss = pair.Key;
                            first = altar;
                        }
                    }
                }
                // A yield break inside the try still runs the finally block, so the saved data is
                // restored.
                if (boss == null)
                {
                    Line("  t1089 no altar in a biome with a boss (expected one)");
                    yield break;
                }

                Heightmap.Biome biome = PowerAltar.BossBiome[boss];
                // The kill point sits SweepRadius along x from the chosen altar; the nearest
                // same-biome altar is then found by squared distance, which keeps the same order
                // as true distance without a square root.
                Vector3 killedAt = first + new Vector3(SweepRadius, 0f, 0f);
                Vector3 nearest = first;
                float best = float.MaxValue;
                foreach (Vector3 altar in altars)
                {
                    if (world.GetBiome(altar) == biome)
                    {
                        if ((altar - killedAt).sqrMagnitude < best)
                        {
                            best = (altar - killedAt).sqrMagnitude;
                            nearest = altar;
                        }
                    }
                }

                PowerAltar.BossDefeated(boss, killedAt, true);
                Line("  t1089 first " + boss + ": " + PowerAltar.Last + "; knows nearest " + KnownPlaces.PlaceOf(nearest) + ": " + places.Knows(p, nearest) + " (expected True)");

                waited = 0f;
                // Polls the map pin in quarter-second steps for up to 3 seconds.
                while (!places.Pinned(nearest) && waited < 3f)
                {
                    yield return W(0.25f);
                    waited += 0.25f;
                }
                Line("  t1089 pin on the map: " + places.Pinned(nearest) + " (expected True)");

                int known = places.Known(p).Count;
                // A second kill 5 m away from the first is expected to leave the known count
                // unchanged.
                PowerAltar.BossDefeated(boss, killedAt + new Vector3(5f, 0f, 5f), true);
                Line("  t1089 second " + boss + ": " + PowerAltar.Last + "; altars known " + known + " -> " + places.Known(p).Count + " (expected no change)");
            }
            finally
            {
                if (saved != null)
                {
                    p.m_customData["pt_power_altars"] = saved;
                }
                else
                {
                    places.Forget(p);
                }
            }
        }

        private static IEnumerator RuneInChest(Player p)
        {
            // Nearby wooden chests within 15 m are destroyed first so only the new chest is in
            // play.
            GameObject prefab = ZNetScene.instance.GetPrefab("piece_chest_wood");
            foreach (Container old in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
            {
                if (old != null && Utils.GetPrefabName(old.gameObject) == "piece_chest_wood" && Vector3.Distance(old.transform.position, p.transform.position) < 15f)
                {
                    ZNetScene.instance.Destroy(old.gameObject);
                }
            }
            yield return W(0.5f);

            GameObject chestObject = UnityEngine.Object.Instantiate(prefab, p.transform.position + p.transform.forward * 2.5f, Quaternion.identity);
            yield return W(0.5f);

            Container chest = chestObject.GetComponent<Container>();
            Jewels.Kind kind = Jewels.Bases.FirstOrDefault(k => k.Name == "Tide Shell") ?? Jewels.Bases[0];
            // A fixed seed makes the jewel rolls repeat from run to run.
            System.Random rng = new System.Random(11);

            ItemDrop.ItemData jewel = NewJewelInChest(p, chest, kind, rng);
            // If no jewel could be put in the chest, the chest is removed and the test stops.
            if (jewel == null)
            {
                ZNetScene.instance.Destroy(chestObject);
                yield break;
            }
            Line("  " + kind.Name + " in the chest: " + Rarity.Of(jewel) + ", saved " + SavedRarity(jewel, chest) + " (expected Common, Common)");

            // The control jewel gets the rune directly, without the chest path; the expected
            // result is Magic in memory but Common in the saved chest data.
            ItemDrop.ItemData control = NewJewelInChest(p, chest, kind, rng);
            string applied, error;
            RuneActions.Apply("PT_RuneOfSpark", control, out applied, out error, null);
            Line("  control (rune without saving the chest): in memory " + Rarity.Of(control) + ", saved " + SavedRarity(control, chest) + " (expected Magic, Common)");

            // The chest-window path is expected to change both the in-memory and the saved rarity.
            bool ok = Identify.ApplyIn(chest.GetInventory(), "PT_RuneOfSpark", jewel, out string message, out string failure);
            Line("  Rune of Spark through the chest window path: " + ok + " (" + (message ?? failure) + "), in memory " + Rarity.Of(jewel) + ", saved " + SavedRarity(jewel, chest) + " (expected True, Magic, Magic)");

            // Calls the Container's Load by reflection to rebuild the inventory from stored data,
            // then reads the item at the jewel's old grid slot.
            AccessTools.Method(typeof(Container), "Load").Invoke(chest, null);
            ItemDrop.ItemData reloaded = chest.GetInventory().GetItemAt(jewel.m_gridPos.x, jewel.m_gridPos.y);
            Line("  chest reloaded from the world: " + (reloaded == null ? "missing" : Rarity.Of(reloaded).ToString()) + " (expected Magic)");

            // Repeats the check in the player's bag: roll a Common level-30 jewel, apply the rune,
            // save the inventory into a package, rewind it with SetPos(0), then load it into a
            // separate 8x5 inventory and read the same grid slot.
            ItemDrop.ItemData bagJewel = GiveRaw(p, kind.Id);
            LootRoller.Generate(bagJewel, 30, ItemRarity.Common, 0f, rng, "selftest", out error);
            bool inBag = Identify.ApplyIn(p.GetInventory(), "PT_RuneOfSpark", bagJewel, out string bagMessage, out error);
            ZPackage package = new ZPackage();
            p.GetInventory().Save(package);
            package.SetPos(0);
            Inventory copy = new Inventory("t", null, 8, 5);
            copy.Load(package);
            ItemDrop.ItemData savedJewel = copy.GetItemAt(bagJewel.m_gridPos.x, bagJewel.m_gridPos.y);
            Line("  in the bag: " + inBag + (bagMessage != null ? " (" + bagMessage + ")" : "") + ", saved " + (savedJewel == null ? "missing" : Rarity.Of(savedJewel).ToString()) + " (expected True, Magic)");

            // The test chest is removed once all checks are logged.
            ZNetScene.instance.Destroy(chestObject);
        }
    }
}
