/*
 * Runs scripted in-game checks and the setup they need. The raven nest step snapshots the player's
 * custom data, progress, allocation flags and class bypass. It then drives the tree window through
 * picking, preview, cancel, apply, a jewel, a simulated relog, a full reset and a give-back, and
 * restores the snapshot in its finally block. Read must run before Phase, Arg or Out mean
 * anything, and it runs only once per session. World, ProfileName and On all call it first. Play
 * and Seed build the kit arena, and ClearSpawn empties its surroundings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// checkpoints 1.4: the raven nest run, with its own summary in the log.
        private static IEnumerator RavenNestStep(Player p)
        {
            // The offset taken here is handed to both Summary calls as the starting point of this
            // step.
            int from = nt.Length;
            Progress pr = Progress.Current;
            ClassTrees.Def d = ClassTrees.Of("asc_raven");
            // Without progress, the raven tree or its own15 node, the step fails before anything
            // is changed, so there is nothing to restore.
            if (pr == null || d == null || d.Local("own15") == null)
            {
                Line("  ravennest: no progress or no own15  ! FAIL");
                Summary("ravennest", from);
                yield break;
            }
            // A missing key leaves was null; the finally block treats null and empty alike and
            // removes the key.
            p.m_customData.TryGetValue("pt.sub.active", out string was);
            string saveKey = ClassTrees.SaveKey("asc_raven");
            // Unlike the active subclass, savedWas is restored whenever it is non-null, even when
            // empty.
            p.m_customData.TryGetValue(saveKey, out string savedWas);
            bool tf = ClassTrees.TestFree, freeWas = Progress.FreeAllocation;
            int bonusWas = pr.BonusPoints;
            // A copy is taken because Allocate, Load and the resets below change pr.Allocated in
            // place.
            List<string> heldWas = pr.Allocated.ToList();
            ClassTrees.TestFree = true;
            bool bypassHad = Subclasses.Bypass.Contains("asc_raven");
            Subclasses.Bypass.Add("asc_raven");
            p.m_customData["pt.sub.active"] = "asc_raven";
            RavenTree.ResetForTest();
            p.m_customData.Remove("pt.raven.nest");
            ClassTrees.ClassNode cn = d.Local("own15");
            // Every node on the path except own15 itself is saved as taken, so own15 is reachable
            // but not held: a three-node path ending in own15 writes the first two Local ids,
            // comma-joined.
            p.m_customData[saveKey] = string.Join(",", d.PathTo("own15").Where(x => x != cn).Select(x => x.Local));
            pr.RecomputeStats();
            TreeWindow.Ensure();
            var w = TreeWindow.Instance;
            w.Open();
            w.Refresh();
            // Realtime waits keep running even when Time.timeScale is zero.
            yield return new WaitForSecondsRealtime(1.5f);

            // These are declared outside the try so the finally block can undo whatever part of
            // them got set.
            string jewelKey = null, jewelId = null;
            int coinsAdded = 0;
            // The finally block runs on every exit, including the yield break below and disposal
            // of the enumerator.
            try
            {
                /// two places: the mastery notable with the most mastery notables within the nest radius, and the densest one more than three radii away from it
                float R = RavenTree.Radius;
                List<Node> mn = Tree.Nodes.Values.Where(n => n.IsMasteryNotable && !ClassTrees.IsClassNode(n)
                    && TreeAreas.Visible(n, pr)).ToList();
                Node A = null;
                int best = 0;
                foreach (Node n in mn)
                {
                    // The squared distance is compared against R*R*LumShare, so the counting
                    // radius is R times the square root of LumShare. The count includes n itself,
                    // so A is set whenever mn has any node, and ties keep the first node in list
                    // order.
                    int near = mn.Count(m => (m.Pos - n.Pos).sqrMagnitude <= R * R * LumShare);
                    if (near > best) { best = near; A = n; }
                }
                // B must be more than 3R away by plain distance and ranks by the same neighbour
                // count, so it is null when no candidate is that far.
                Node B = mn.Where(m => A != null && (m.Pos - A.Pos).magnitude > 3 * R)
                    .OrderByDescending(m => mn.Count(x => (x.Pos - m.Pos).sqrMagnitude <= R * R * LumShare))
                    .FirstOrDefault();
                PrintCheck(A != null && B != null, $"two places: A {A?.Id} ({best} mastery notables), B {B?.Id}");
                // This exit still restores everything in finally, but the Summary after the try is
                // not reached.
                if (A == null || B == null) yield break;

                // This baseline is compared after the preview to show that placing without
                // applying changes no stat.
                float sumWas = StatSum(pr);
                /// clicking own15 starts picking, the nest follows the cursor
                PrintCheck(w.TestClassClick(d, cn, false) && w.NestPicking, "own15 clicked: the nest hangs on the cursor (picking)");
                PrintCheck(!ClassTrees.Choices(p, d).Contains("own15") && !RavenTree.NestOn(pr) && !RavenTree.NestSockets.Any(),
                    "own15 not taken, no nest, no sockets yet");
                PrintCheck(w.TestPendingChanges > 0 && w.TestConfirmLine.Length > 0, "the pending bar is up: «" + w.TestConfirmLine + "»");
                /// A — placed but not applied: only the preview (ghost sockets) is drawn
                w.LookAt(A.Pos, 1.4f);
                yield return new WaitForSecondsRealtime(0.6f);
                w.TestNestClickAt(A.Pos);
                yield return new WaitForSecondsRealtime(0.8f);
                // The applied nest must later have exactly this many sockets.
                int ghostA = w.TestNestGhostSockets;
                PrintCheck(w.TestNestSet && ghostA > 0, $"placed at A before «Apply»: preview sockets {ghostA}");
                PrintCheck(!RavenTree.NestOn(pr) && Mathf.Abs(StatSum(pr) - sumWas) < 0.001f && !RavenTree.NestSockets.Any(),
                    $"preview only: no nest, stats unchanged ({sumWas:0.##} -> {StatSum(pr):0.##})");
                yield return Shot("raven-nest-preview", ArenaBumpsMax);
                /// now at B: clicking there moves the pending spot
                w.TestNestClickAt(B.Pos);
                w.LookAt(B.Pos, 1.4f);
                yield return new WaitForSecondsRealtime(0.8f);
                // The pending spot counts as moved when it lies within one unit of B.
                PrintCheck((w.TestNestPendAt - B.Pos).sqrMagnitude < 1f && w.TestNestGhostSockets > 0,
                    $"moved to B: at {w.TestNestPendAt}, preview sockets {w.TestNestGhostSockets}");
                w.CancelPending();
                yield return new WaitForSecondsRealtime(0.4f);
                PrintCheck(!w.NestPicking && !ClassTrees.Choices(p, d).Contains("own15") && !RavenTree.NestOn(pr) && w.TestNestGhostSockets == 0,
                    "«Cancel»: no picking, own15 not taken, no nest, no preview");

                /// not taken, no place chosen: «Apply» keeps waiting
                w.TestClassClick(d, cn, false);
                yield return null;
                PrintCheck(w.TestApply() && w.NestPicking && !ClassTrees.Choices(p, d).Contains("own15"),
                    "«Apply» before a place: nothing applied, still picking");
                w.TestNestClickAt(A.Pos);
                yield return null;
                PrintCheck(w.TestApply(), "«Apply» pressed");
                yield return new WaitForSecondsRealtime(0.8f);
                // Ordinal sorting makes the list comparison after the relog independent of set
                // order.
                List<string> socks = RavenTree.NestSockets.OrderBy(x => x, StringComparer.Ordinal).ToList();
                // The nest must sit within the square root of 2 of A, and its socket count must
                // match the preview.
                PrintCheck(!w.NestPicking && ClassTrees.Choices(p, d).Contains("own15") && RavenTree.NestOn(pr)
                    && (RavenTree.NestAt - A.Pos).sqrMagnitude < 2f && socks.Count == ghostA,
                    $"applied: own15 taken {ClassTrees.Choices(p, d).Contains("own15")}, nest at {RavenTree.NestAt}, sockets {socks.Count} (preview showed {ghostA})");
                w.LookAt(A.Pos, 1.4f);
                yield return new WaitForSecondsRealtime(1f);
                yield return Shot("raven-nest-set", 0.4f);

                /// own15 again with the nest set: no new picking, the nest stays on its place
                w.TestClassClick(d, cn, false);
                PrintCheck(!w.NestPicking, "own15 clicked again: no new picking, the nest stays");

                /// free allocation, two bonus points, coins for the refund and a jewel in the first socket
                Progress.FreeAllocation = true;
                pr.BonusPoints += 2;
                Inventory inv = p.GetInventory();
                /// coins for twice the refund cost of one class node
                coinsAdded = ClassTrees.RefundCost(1) * 2;
                if (coinsAdded > 0) inv.AddItem("Coins", coinsAdded, 1, 0, 0L, "", false, false);
                int coins0 = inv.CountItems("$item_coins");
                Jewels.Kind k0 = Jewels.Bases.FirstOrDefault(k => k.Rarity != ItemRarity.Unique);
                // The && skips Allocate when there are no sockets, leaving took false and no jewel
                // key.
                bool took = socks.Count > 0 && pr.Allocate(socks[0]);
                // The jewel is seated by writing its base id under the socket's key; jewelKey
                // records it so the finally block can remove it.
                if (took && k0 != null) { jewelKey = "pt.jewel." + socks[0]; jewelId = k0.Id; p.m_customData[jewelKey] = k0.Id; }
                pr.AfterChange();
                yield return null;
                PrintCheck(took && RavenTree.JewelsInNest(),
                    $"socket {socks.FirstOrDefault()} taken, jewel {jewelId} in it");
                /// own15 again with a jewel in it: no new picking, nothing paid — take the jewel out first
                PrintCheck(!w.TestClassClick(d, cn, true) && ClassTrees.Choices(p, d).Contains("own15") && RavenTree.NestOn(pr) && inv.CountItems("$item_coins") == coins0,
                    $"own15 not given back with a jewel in the nest, nothing paid («{RavenTree.NestJewelsFirst}»)");

                /// relog: the progress is written out, the nest forgotten and everything loaded back
                string nestWas = p.m_customData.TryGetValue("pt.raven.nest", out string a) ? a : "";
                /// the bypass is set aside so the class counts as not playable, then put back
                bool bypassWas = Subclasses.Bypass.Remove("asc_raven");
                bool offRaven = !ClassTrees.Playable("asc_raven");
                // Writing, resetting and loading in this order stands in for a relog; fresh is
                // measured in between, when the socket nodes must have lost their socket size.
                pr.WriteTo();
                RavenTree.ResetForTest();
                bool fresh = socks.All(id => Tree.Nodes[id].Size != NodeSize.Socket) && !RavenTree.NestOn(pr);
                pr.Load();
                pr.RecomputeStats();
                // ReturnLoose runs after Load so it sees the reloaded allocation and jewel keys.
                Jewels.ReturnLoose(pr);
                yield return null;
                var loaded = RavenTree.NestSockets.OrderBy(x => x, StringComparer.Ordinal).ToList();
                PrintCheck(offRaven && fresh && !RavenTree.HasNest(p) && RavenTree.KeepsNest(p) && RavenTree.NestOn(pr)
                    && loaded.SequenceEqual(socks) && p.m_customData.TryGetValue("pt.raven.nest", out string b) && b == nestWas
                    && pr.IsAllocated(socks[0]) && Jewels.In(socks[0]) != null,
                    $"relog, class closed (playable {!offRaven}, fresh tree {fresh}): nest {RavenTree.NestOn(pr)} at «{(p.m_customData.TryGetValue("pt.raven.nest", out string c) ? c : "")}» (want «{nestWas}»), "
                    + $"sockets {loaded.Count} (want {socks.Count}), {socks[0]} held {pr.IsAllocated(socks[0])}, jewel in it {Jewels.In(socks[0]) != null}; refunded by update {pr.RefundedByUpdate}");
                if (bypassWas) Subclasses.Bypass.Add("asc_raven");
                pr.RecomputeStats();
                yield return null;

                /// a full reset: the jewel comes back from the tree, ReturnLoose finds it and puts it into the inventory
                int bagWas = BagCount(p, jewelId);
                pr.ResetTreeFree();
                Jewels.ReturnLoose(pr);
                yield return new WaitForSecondsRealtime(ArenaBumpsMax);
                int bagNow = BagCount(p, jewelId);
                // The ?? "-" keeps a null key from reaching ContainsKey.
                PrintCheck(!p.m_customData.ContainsKey(jewelKey ?? "-") && bagNow == bagWas + 1,
                    $"full tree reset: socket key gone, jewel in the bag {bagWas} -> {bagNow}");
                // The returned jewel is taken out again, and jewelKey is cleared so the finally
                // block leaves the key alone.
                if (bagNow > bagWas) { RemoveOne(p, jewelId); jewelKey = null; }

                /// give back the class, the jewels are out: the nest goes and the refund is paid
                int coinsNow = inv.CountItems("$item_coins");
                PrintCheck(w.TestClassClick(d, cn, true) && !RavenTree.NestOn(pr),
                    $"own15 given back (no jewels): the nest gone, refund paid {coinsNow - inv.CountItems("$item_coins")}");
                // Subtracting the coins spent leaves only the unspent ones for the finally block
                // to remove.
                coinsAdded -= coinsNow - inv.CountItems("$item_coins");
            }
            finally
            {
                // Restoration runs in this order: the jewel key, the spare coins, the pending
                // change, the nest, the flags, the allocation, the save key, the subclass and its
                // bypass, and TestFree. AfterChange, Refresh and Close come last so they see the fully
                // restored state.
                if (jewelKey != null) p.m_customData.Remove(jewelKey);
                /// the added coins that were not spent
                if (coinsAdded > 0) p.GetInventory().RemoveItem("$item_coins", coinsAdded, -1, true);
                w.CancelPending();
                RavenTree.ResetForTest();
                p.m_customData.Remove("pt.raven.nest");
                Progress.FreeAllocation = freeWas;
                pr.BonusPoints = bonusWas;
                pr.Allocated.Clear();
                foreach (string id in heldWas) pr.Allocated.Add(id);
                if (savedWas == null) p.m_customData.Remove(saveKey); else p.m_customData[saveKey] = savedWas;
                // The active subclass is restored only when it was non-empty; otherwise the key is
                // removed.
                if (string.IsNullOrEmpty(was)) p.m_customData.Remove("pt.sub.active"); else p.m_customData["pt.sub.active"] = was;
                if (!bypassHad) Subclasses.Bypass.Remove("asc_raven");
                else if (!Subclasses.Bypass.Contains("asc_raven")) Subclasses.Bypass.Add("asc_raven");
                ClassTrees.TestFree = tf;
                pr.AfterChange();
                w.Refresh();
                w.Close();
            }
            Summary("ravennest", from);
        }

        /// <summary>
        /// Adds every Stat value into one number, used only to detect whether stats moved.
        /// </summary>
        private static float StatSum(Progress pr)
        {
            float s = 0f;
            foreach (Stat st in (Stat[])Enum.GetValues(typeof(Stat))) s += pr.Stats.Get(st);
            return s;
        }

        /// <summary>
        /// Counts matching inventory entries, not stack amounts; a null prefab counts as 0.
        /// </summary>
        private static int BagCount(Player p, string prefab)
        {
            return prefab == null ? 0 : p.GetInventory().GetAllItems()
                .Count(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);
        }

        /// <summary>
        /// Removes the last matching entry in inventory order, whole, and does nothing when none
        /// match.
        /// </summary>
        private static void RemoveOne(Player p, string prefab)
        {
            ItemDrop.ItemData one = p.GetInventory().GetAllItems()
                .LastOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);
            if (one != null) p.GetInventory().RemoveItem(one);
        }

        /// One line for the report: how many ravens of other players are shown
        internal static string RavenHelperNote()
        {
            int me = 0;
            bool formMe = false;
            Player lp = Player.m_localPlayer;
            foreach (Player o in Player.GetAllPlayers())
            {
                // Only other players are counted; the local player and null entries are skipped.
                if (o == null || o == lp) continue;
                me += Ravens.RavenPool.Shown(o);
                formMe |= Ravens.RavenForm.Shown(o);
            }
            return $"raven: others' idle {me}, others in form {formMe}, birds {Ravens.RavenLooks.Birds}, "
                + $"looks flight {Ravens.RavenLooks.Shown[0]} hide {Ravens.RavenLooks.Shown[34]} "
                + $"feathers {Ravens.RavenLooks.Shown[5]} pluck {Ravens.RavenLooks.Shown[7]}, "
                + $"veil bar {UI.RavensVeilBar.Alive}";
        }

        /// The integer right after <paramref name="key"/> in a note, -1 where it is absent
        private static int NoteInt(string note, string key)
        {
            // Only the first occurrence counts. With note "birds 12, x" and key "birds ", the
            // digits 12 are read. A key followed by a non-digit or by a minus sign gives an empty
            // or unparsable text and -1.
            int i = note.IndexOf(key);
            if (i < 0) return -1;
            i += key.Length;
            int j = i;
            while (j < note.Length && char.IsDigit(note[j])) j++;
            return int.TryParse(note.Substring(i, j - i), out int v) ? v : -1;
        }

        private static string World
        {
            get
            {
                Read();
                // Phase newtry with an Arg beginning with hmaplogin picks the login world; every
                // other case picks the self-test world.
                return Phase == "newtry" && Arg != null && Arg.StartsWith("hmaplogin") ? "PoVLoginRep" : "PoVSelfTest";
            }
        }

        /// A separate profile for some newtry scenarios: nethelper/nethmapb get the second self-test profile,
        /// hmaplogin* the login repro one.
        private static string ProfileName
        {
            get
            {
                Read();
                // Exact matches on nethelper or nethmapb are tested before the hmaplogin prefix;
                // anything else falls back to Name.
                return Phase == "newtry" && (Arg == "nethelper" || Arg == "nethmapb") ? "povselftestb"
                    : Phase == "newtry" && Arg != null && Arg.StartsWith("hmaplogin") ? "povloginrepro" : Name;
            }
        }

        /// Reads the task file once (phase, optional ":arg", output path) and deletes it.
        private static void Read()
        {
            // The flag is set before the try, so a failed read is not retried.
            if (read) return;
            read = true;
            try
            {
                string p = Path.Combine(Paths.ConfigPath, "pov-selftest.txt");
                if (!File.Exists(p)) return;
                // The text splits at the first space only: "newtry:nethelper out.txt" gives Phase
                // "newtry:nethelper" and Out "out.txt", so Arg never contains a space.
                string[] f = File.ReadAllText(p).Trim().Split(new[] { ' ' }, 2);
                // The task file is deleted before parsing, so it is consumed even if parsing
                // fails.
                File.Delete(p);
                Phase = f[0];
                Out = f.Length > 1 ? f[1].Trim() : null;
                /// phase:arg
                int colon = Phase.IndexOf(':');
                // A colon at position 0 is ignored, and the whole text stays in Phase.
                if (colon > 0) { Arg = Phase.Substring(colon + 1); Phase = Phase.Substring(0, colon); }
            }
            catch (Exception e) { Plugin.Log?.LogWarning("[Selftest] task not read: " + e.Message); }
        }

        private static bool On
        {
            get
            {
                Read();
                // A missing task file, or one that is empty after trimming, leaves Phase empty, so
                // On is false.
                return !string.IsNullOrEmpty(Phase);
            }
        }

        /// Verbose output: POV_LOUD=1, or in the play phase a pov-loud.txt in the config directory.
        private static bool Loud
        {
            get
            {
                // The environment variable is checked on every call. Loud does not call Read, so
                // before the task is read only the variable can make it true.
                if (Environment.GetEnvironmentVariable("POV_LOUD") == "1") return true;
                if (Phase != "play") return false;
                // The file check is cached in loud, where -1 means not checked yet.
                if (loud < 0) loud = File.Exists(Path.Combine(Paths.ConfigPath, "pov-loud.txt")) ? 1 : 0;
                return loud == 1;
            }
        }

        /// Removes rocks, veins, destructibles and altars around the player, and untamed creatures within 40 m.
        private static void ClearSpawn(Player p)
        {
            int gone = 0;
            foreach (Collider col in Physics.OverlapSphere(p.transform.position + Vector3.up, GbClear))
            {
                if (col == null) continue;
                // The first component found in this order is taken; anything under a Player is
                // skipped.
                Component c = (col.GetComponentInParent<MineRock5>() as Component)
                    ?? (Component)col.GetComponentInParent<MineRock>()
                    ?? (Component)col.GetComponentInParent<Destructible>()
                    ?? col.GetComponentInParent<PowerAltar.Altar>();
                if (c == null || c.GetComponentInParent<Player>() != null) continue;
                ZNetView nv = c.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) continue;
                // Ownership is claimed before the networked object is destroyed.
                nv.ClaimOwnership();
                ZNetScene.instance.Destroy(c.gameObject);
                gone++;
            }
            int tamed = 0;
            // A snapshot is iterated so destroying characters never touches the live list
            // mid-loop.
            foreach (Character ch in Character.GetAllCharacters().ToArray())
            {
                // Despite its name, tamed counts the destroyed creatures, which are never tamed
                // ones.
                if (ch == null || ch.IsPlayer() || ch.IsTamed() || Vector3.Distance(ch.transform.position, p.transform.position) > 40f) continue;
                ZNetView nv = ch.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) continue;
                nv.ClaimOwnership();
                ZNetScene.instance.Destroy(ch.gameObject);
                tamed++;
            }
            if (gone > 0 || tamed > 0) Say($"rocks and veins removed at the spawn point: {gone}, creatures: {tamed}");
        }

        /// The kit arena: god mode and cheats on, the player taken to the arena, then the kit named by the play arg is set up.
        private static IEnumerator Play(Player p)
        {
            p.SetGodMode(true);
            if (nt == null) nt = new StringBuilder();
            Terminal.m_cheat = true;
            yield return ToArena(p);
            /// turn to the first direction with nothing in the way
            Vector3 toward = p.transform.forward; toward.y = 0f; toward.Normalize();
            // Sixteen 22.5-degree steps cover the full circle from the current facing. The first
            // direction with no hit within 25 units at height ArenaFlat wins; if all are blocked,
            // the forward direction is kept.
            for (int i = 0; i < 16; i++)
            {
                Vector3 cand = Quaternion.AngleAxis(22.5f * i, Vector3.up) * toward;
                if (!Physics.Raycast(p.transform.position + Vector3.up * ArenaFlat, cand, 25f,
                        LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain"))) { toward = cand; break; }
            }
            p.transform.rotation = Quaternion.LookRotation(toward);
            p.SetLookDir(toward);
            yield return new WaitForSeconds(0.5f);
            /// The kit dispatcher: kit=args, the result goes to the report and the console.
            string[] a = (Arg ?? "").Split(new[] { '=' }, 2);
            string text = DevKits.RunKit(p, a[0], a.Length > 1 ? a[1].Split(' ') : new string[0])
                ?? "no kit " + Arg;
            Say("play " + Arg + ":\n" + text);
            foreach (string line in text.Split('\n')) Console.instance?.Print(line);
            p.Message(MessageHud.MessageType.Center, L.Id("ui.play.ready", "Ready: the kit is set up"));
            // Clearing Phase makes On false afterward, since Read will not run again.
            Phase = null;
        }

        private static List<GameObject> Ours()
        {
            // Items are sorted ordinally, so layout and bag order are the same on every run.
            return ObjectDB.instance.m_items.Where(go => go != null && !vanilla.Contains(go.name))
                .OrderBy(go => go.name, StringComparer.Ordinal).ToList();
        }

        private static void Seed(Player p, StringBuilder sb)
        {
            List<GameObject> ours = Ours();
            Vector3 a = p.transform.position + p.transform.forward * 4f;
            int n = 0;
            foreach (GameObject go in ours)
            {
                // Items go ten per row, ArenaFlat apart; the 14th item (n = 13) lands at column 3,
                // row 1.
                Vector3 at = a + new Vector3(n % 10 * ArenaFlat, 0f, n / 10 * ArenaFlat);
                /// half a metre above the ground under each spot
                at.y = Mathf.Max(at.y, ZoneSystem.instance.GetGroundHeight(at)) + 0.5f;
                ItemDrop d = UnityEngine.Object.Instantiate(go, at, Quaternion.identity).GetComponent<ItemDrop>();
                if (d != null) { d.m_itemData.m_customData["pt.selftest"] = "ground"; d.Save(); }
                n++;
            }
            Inventory inv = p.GetInventory();
            foreach (GameObject go in ours) inv.AddItem(go, 1);
            // Every inventory entry gets the bag mark, including items held before seeding.
            foreach (ItemDrop.ItemData i in inv.GetAllItems()) i.m_customData["pt.selftest"] = "bag";
            sb.AppendLine($"# seed: laid out {n} at {a:F0}, in bag {inv.GetAllItems().Count}");
        }
    }
}
