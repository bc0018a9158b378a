/*
 * Runs in-game checks of trinkets, jewels, the passive tree window, a living-weapon class build
 * and rare ring rolls, each as a coroutine that writes its findings through Line. The tree, class
 * and ring probes count problems, mark a failing row with "! FAIL" and print a closing verdict.
 * Most of them also wrap their work in ErrStart and ErrStop so errors logged meanwhile are
 * reported. Waits use real time (W, WaitForSecondsRealtime, realtimeSinceStartup), so they run
 * their full length whatever the game's time scale.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using Jotunn.Managers;
using PassiveTree.Gear;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree
{
    /// <summary>
    /// Asserts of the built assets that need a running game because Unity
    /// objects only exist there.
    /// </summary>
    public static partial class SelfTest
    {
        /// <summary>Asset assertions of the trinkets and the jewels.</summary>
        private static IEnumerator RunAssetProbes()
        {
            // Rows are gathered first and printed after the scan, so the loop does no printing
            // itself.
            var lines = new List<string>();
            foreach (GameObject o in ObjectDB.instance.m_items)
            {
                // Entries in the item list can be null or lack an ItemDrop; both end up with a
                // null shared data and are skipped below.
                var drop = o != null ? o.GetComponent<ItemDrop>() : null;
                var shared = drop?.m_itemData?.m_shared;
                if (shared == null || shared.m_itemType != ItemDrop.ItemData.ItemType.Trinket)
                    continue;
                // The probes run on a clone with its drop prefab set to the list entry, so
                // prefab-based checks see the right object without touching the shared template.
                var item = drop.m_itemData.Clone();
                item.m_dropPrefab = o;
                lines.Add($"{o.name}: stack {shared.m_maxStackSize}, " +
                          $"rarity {Rarity.CanHave(item)}, " +
                          $"sockets {ItemSockets.CanHave(item)}, " +
                          $"punch {RuneActions.CanTarget("PT_RunicPunch", item)}, " +
                          $"tags [{string.Join(",", ItemTags.Of(item).All.ToArray())}]");
                // The scan stops after six trinkets have been listed.
                if (lines.Count >= 6)
                    break;
            }
            foreach (string l in lines)
                Line("  " + l);

            Line("  t1047: " + Wiki.Mark(
                "12% increased strike damage, 8% increased slam area, phantom strike chance"));
            // When the jewel is not found, the null-conditional leaves n null and the row ends
            // with an empty value.
            int? n = Jewels.Find("PT_Jewel_TrailOfTheFirstAntler")?.LimitOf;
            Line("  t1042 trail limit: " + n);
            yield break;
        }

        /// <summary>
        /// Part 1245 round 4.2 (triage A), assertions 1-6 of the report: the
        /// whole tree is fitted when the window opens, the visible tiles are
        /// the awake ones, tile artwork is switched off when no node on it is
        /// lit, and staying zoomed in and zoomed out further does no work.
        /// </summary>
        private static IEnumerator RunTreeTiles()
        {
            // Problems are counted per assertion, so the final verdict gives how many of the four
            // checks failed.
            ErrStart();
            int problems = 0;
            // Wait for the window to open and build.
            TreeWindow.Ensure();
            TreeWindow w = TreeWindow.Instance;
            float since0 = Time.realtimeSinceStartup;
            // Polls every half second for up to 90 seconds until the window exists and reports
            // Ready.
            while ((w == null || !w.Ready) && Time.realtimeSinceStartup - since0 < 90f)
            {
                yield return W(0.5f);
                w = TreeWindow.Instance;
            }

            if (w == null || !w.Ready)
            {
                Line("  t1245: tree not built in 90 s  ! FAIL");
                Line("  errors: " + ErrStop());
                yield break;
            }

            // The asleep count at the start is kept so a tree that was already fully awake is not
            // judged on frame time.
            int a0 = w.TestAsleep;
            float worstBg = 0f;
            float since = Time.realtimeSinceStartup;
            // Runs every frame until no node is asleep or 60 seconds pass, keeping the longest
            // frame seen.
            while (w.TestAsleep > 0 && Time.realtimeSinceStartup - since < 60f)
            {
                worstBg = Mathf.Max(worstBg, Time.unscaledDeltaTime);
                yield return null;
            }

            // Passes only if every node woke; frame time counts only when there was something to
            // wake, e.g. a0 = 0 passes even with a 300 ms frame.
            bool bgOk = w.TestAsleep == 0 && (a0 == 0 || worstBg < 0.25f);
            if (!bgOk)
            {
                problems++;
            }
            Line($"  t1245 background wake: {a0} nodes asleep at the start, {w.TestAsleep} left " +
                 $"after {Time.realtimeSinceStartup - since:0.0} s, worst frame {worstBg * 1000:0} ms " +
                 $"(expected all awake, frames < 250 ms){(bgOk ? "" : "  ! FAIL")}");

            // The tree is shown only if it is not open already.
            if (!TreeWindow.IsOpen)
            {
                w.ToggleTree(false);
            }
            // Counters are reset after this settle so the woken count and slowest wake cover only
            // the fit and zooms below.
            yield return W(0.5f);
            // Assertions 1, 3 as written in the report: the whole tree is placed.
            w.TestWoken = 0;
            w.TestWakeMaxMs = 0;
            float worst = 0f;
            // Watch updates the worst variable shared with the frame check further down, so that
            // check covers the fit and both zooms.
            w.TestFit();
            yield return Watch(1.5f);

            var t0 = w.TestTiles();
            Line($"  t1245 whole tree: tiles {t0.tiles}, on screen {t0.onScreen}, waiting {t0.waiting}, " +
                 $"tile objects switched off {t0.sleeping}");

            // Assertions 4, 5: zoom in, rest, zoom out, rest.
            w.TestZoom(4f);
            yield return Watch(1.5f);
            w.TestZoom(0.25f);
            yield return Watch(1.5f);
            var t1 = w.TestTiles();
            // After zooming in and back out, no tile may be switched off or waiting and at least
            // one must be on screen.
            bool zoomOk = t1.sleeping == 0 && t1.waiting == 0 && t1.onScreen > 0;
            if (!zoomOk)
            {
                problems++;
            }
            Line($"  t1245 after zoom in and out: tiles {t1.tiles}, on {t1.onScreen}, waiting {t1.waiting}, " +
                 $"objects switched off {t1.sleeping} (expected none switched off, none waiting){(zoomOk ? "" : "  ! FAIL")}");

            // Needs at least one wake and the slowest under 5 ms.
            bool gotWoken = w.TestWoken > 0 && w.TestWakeMaxMs < 5.0;
            if (!gotWoken)
            {
                problems++;
            }
            Line($"  t1245 tiles woken {w.TestWoken}, slowest wake {w.TestWakeMaxMs:0.00} ms " +
                 $"(expected some woken, each < 5 ms; the report had 100-500 ms frames){(gotWoken ? "" : "  ! FAIL")}");

            bool worstOk = worst < 0.25f;
            if (!worstOk)
            {
                problems++;
            }
            Line($"  t1245 worst frame while fitting and zooming: {worst * 1000:0} ms (expected < 250){(worstOk ? "" : "  ! FAIL")}");

            yield return Shot("triagea-tree", 0.2f);
            // Closes the window only if it is still open, leaving it as the test found it.
            if (TreeWindow.IsOpen)
            {
                w.Toggle();
            }

            Line("  t1245 tree tiles: " + (problems == 0 ? "OK" : problems + " problem(s)"));
            Line("  errors: " + ErrStop());

            // Waits, noting the slowest frame meanwhile.
            IEnumerator Watch(float seconds)
            {
                // Uses real time, so the watch lasts the same span whatever the time scale.
                float until = Time.realtimeSinceStartup + seconds;
                while (Time.realtimeSinceStartup < until)
                {
                    worst = Mathf.Max(worst, Time.unscaledDeltaTime);
                    yield return null;
                }
            }
        }

        private static IEnumerator RunTryLivingTest(Player p)
        {
            ErrStart();
            int bad = 0;
            // Starts from a cleared character and an empty list of mods.
            Clear(p);
            Rows(Array.Empty<Mod>());

            string said = "";
            // Messages from the build are gathered one per line and printed after it finishes.
            yield return LivingSteelTryBuild.Run(p, 5, new Action<string>(s => said += s + "\n"));
            foreach (string part in said.Split('\n'))
            {
                Line("    " + part);
            }
            // Example 1106: the class handler's own completion toast stays on the screen a while.
            yield return W(3f);

            // The player is read again from the game instead of keeping the reference passed in.
            p = Player.m_localPlayer;
            float cap = 0f;
            // Waits up to 20 seconds, a quarter second at a time, while the player is still
            // teleporting.
            while (cap < 20f && p.IsTeleporting())
            {
                yield return W(0.25f);
                cap += 0.25f;
            }
            var forge = ClassTrees.Of("asc-forge-master");
            HashSet<string> mine = ClassTrees.Choices(p, forge);
            // Check adds to bad and marks the row on a false condition, so every condition prints
            // even after a failure.
            Check(TreePaths.Chosen?.Key == "warden" && Progress.Current.Level > 100 && Progress.Current.SpentPoints > 100,
                  $"Warden, level {Progress.Current.Level}, {Progress.Current.SpentPoints} tree points");
            // The Forge Master class must be active with exactly 8 points spent in its tree and be
            // playable.
            Check(Subclasses.Active?.Key == "asc-forge-master" && ClassTrees.Spent(forge, mine) == 8 && ClassTrees.Playable("asc-forge-master"),
                  $"class {Subclasses.Active?.Key}, {ClassTrees.Spent(forge, mine)} points: {string.Join(AgComma, mine)}");
            Check(new[] { Stat.ForgeHost, Stat.ForgeOrder, Stat.ForgeGuard, Stat.ForgeRally }.All(s => Progress.Current.Stats.Has(s)),
                  "the four notables of the living road count");

            var inv = p.GetInventory();
            // Reads the last four cells of the top inventory row; with a width of 8 that is x = 4
            // to 7.
            var weapons = Enumerable.Range(inv.GetWidth() - 4, 4).Select(x => inv.GetItemAt(x, 0)).ToList();
            Check(weapons.All(i => i != null && Rarity.Of(i) == ItemRarity.Rare),
                  "weapons in the right cells: " + string.Join(AgComma, weapons.Select(i => i?.m_dropPrefab?.name ?? "-")));
            float towait = 0f;
            // Allows up to 8 seconds for all four living weapons to wake.
            while (towait < 8f && ForgeHost.AliveCount < 4)
            {
                yield return W(0.25f);
                towait += 0.25f;
            }
            Check(ForgeHost.AliveCount == 4, $"living weapons awake: {ForgeHost.AliveCount}");
            // The condition counts room item entries, while the row prints the summed stack sizes.
            Check(p.GetInventory().GetAllItems().Count(HallMapItems_IsRoom) >= 6,
                  $"rooms in the bag: {p.GetInventory().GetAllItems().Where(HallMapItems_IsRoom).Sum(i => i.m_stack)}");

            // Picks the hall gate nearest to the player; it must be within 30 m, and -1 is printed
            // when none exists.
            var gate = UnityEngine.Object.FindObjectsByType<Encounters.Halls.HallsGate>(FindObjectsSortMode.None)
                .OrderBy(g => Vector3.Distance(g.transform.position, p.transform.position)).FirstOrDefault();
            Check(gate != null && Vector3.Distance(gate.transform.position, p.transform.position) < 30f,
                  $"at the entrance: {(gate != null ? Vector3.Distance(gate.transform.position, p.transform.position) : -1):0} m");
            Check(!Encounters.Halls.HallsClassWindow.Offers(p), "with nodes taken the altar offers no class");

            // Give back, so the character saved on disk is the real one.
            foreach (ClassTrees.ClassNode n in forge.Nodes.Where(n => mine.Contains(n.Local)).ToList()
                     .Reverse<ClassTrees.ClassNode>())
            {
                if (ClassTrees.Choices(p, forge).Contains(n.Local))
                {
                    ClassTrees.Toggle(forge, n);
                }
            }
            yield return W(0.3f);
            // After the short wait every forge point must be back, and the purse left to spend is
            // printed.
            Check(ClassTrees.Spent(forge, ClassTrees.Choices(p, forge)) == 0,
                  $"all nodes given back, {Progress.Current.Purse()} left to pay with");

            // With the forge nodes returned, the altar must offer classes again, among them both
            // Forge Master and Link Warden.
            List<string> offered = Encounters.Halls.HallsClassWindow.ClassesForTest.Select(c => c.Key).ToList();
            Check(Encounters.Halls.HallsClassWindow.Offers(p) && offered.Contains("asc-link-warden") && offered.Contains("asc-forge-master"),
                  "the altar offers: " + string.Join(AgComma, offered));
            Subclasses.Def warden = Subclasses.Find("asc-link-warden");
            Check(Subclasses.Activate(p, warden) && Subclasses.Active?.Key == warden.Key,
                  "a new class taken: " + Subclasses.Active?.Key);

            // Removes the saved forge tree choices and the active class key and clears the bypass
            // set, so these test changes are not kept on the character.
            p.m_customData.Remove(ClassTrees.SaveKey(forge.Key));
            p.m_customData.Remove("pt.sub.active");
            Subclasses.Bypass.Clear();
            Clear(p);
            Rows(Array.Empty<Mod>());
            if (gate != null)
            {
                // The gate found earlier is removed through its network object.
                Encounters.EncounterWorld.Destroy(gate.GetComponent<ZNetView>().GetZDO());
            }

            Line("  tryliving1106: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());

            void Check(bool ok, string what)
            {
                if (!ok)
                {
                    bad++;
                }
                Line("  " + what + (ok ? "" : "  ! FAIL"));
            }
        }

        /// <param name="p">The local player.</param>
        private static IEnumerator RunSelfTests(Player p)
        {
            var sb = new StringBuilder();
            int problems = 0;
            // Any exception from turning on god mode is swallowed so the tests still run.
            try { p.SetGodMode(true); } catch { }
            Clear(p);
            yield return new WaitForSecondsRealtime(1f);

            // A rare ring one tier back: the envelope holds the 020 activation
            // property and its tooltip line (response 1293, brief 002), and the
            // corruption rolls and the rune limit keep their rarity (response
            // 1298 round 3, brief 013).
            ItemDrop.ItemData ring = Give(p, "TrinketBronzeStamina");
            // A fixed seed of 7 makes the roll repeat from run to run; Generate is asked for a
            // rare at level 100.
            bool rolled = ring != null &&
                LootRoller.Generate(ring, 100, ItemRarity.Rare, 0f, new System.Random(7),
                    "selftest", out _);
            GearEnvelope ringEnv = GearEnvelope.Of(ring);
            // A missing envelope counts as zero activation properties, which fails the check
            // below.
            int act = ringEnv == null ? 0 : ringEnv.Affixes.Count(
                a => a.Target == LootCatalog.Target.Activation);
            List<string> aLines = ItemTooltip.AffixProbe(ring);
            foreach (string l in aLines)
            {
                Say("  line: " + l);
            }

            // Counts tooltip lines containing "activat" in any case; there must be at least one
            // per activation property.
            int lines = aLines.Count(l => l.IndexOf("activat", StringComparison.OrdinalIgnoreCase) >= 0);
            bool okA = rolled && act > 0 && lines >= act;
            if (!okA)
            {
                problems++;
            }
            Say($"rare trinket: {act} activation properties, {lines} lines say activation -> " +
                (okA ? "PASS" : "FAIL"));

            // Without an envelope both counts are -1, which still satisfies the at-most-one
            // limits.
            int pre = ringEnv == null ? -1 : ringEnv.Affixes.Count(a => a.Place == LootCatalog.Place.Prefix);
            int suf = ringEnv == null ? -1 : ringEnv.Affixes.Count(a => a.Place == LootCatalog.Place.Suffix);
            // The ring asked for as rare must come out magic with at most one prefix and one
            // suffix, and the Jarl rune must not be able to target it.
            bool okR = Rarity.Of(ring) == ItemRarity.Magic && pre <= 1 && suf <= 1 &&
                !RuneActions.CanTarget("PT_RuneOfJarl", ring);
            ItemDrop.ItemData ringMagic = Give(p, "TrinketIronHealth");
            // Filling with seed 3 must still leave a magic item with no more than two affixes.
            LootRoller.FillToRare(ringMagic, new System.Random(3));
            GearEnvelope magicEnv = GearEnvelope.Of(ringMagic);
            bool okM = Rarity.Of(ringMagic) == ItemRarity.Magic && magicEnv != null &&
                       magicEnv.Affixes.Count <= 2;
            if (!okR || !okM)
            {
                problems++;
            }
            Say($"magic at most: asked rare, got {Rarity.Of(ring)} with {pre} prefix + {suf} suffix, " +
                $"Jarl allowed {RuneActions.CanTarget("PT_RuneOfJarl", ring)}; corruption fill gives " +
                $"{Rarity.Of(ringMagic)} with {magicEnv?.Affixes.Count} -> {(okR && okM ? "PASS" : "FAIL")}");

            p.EquipItem(ring);
            // After a second's wait the stats are recomputed so the worn ring counts before they
            // are read.
            yield return new WaitForSecondsRealtime(1f);
            Progress.Current?.RecomputeStats();
            var have = new StatSet();
            GearEvaluator.AddStats(have, p);
            // Each activation stat must be absent from the gathered stats or have a size below
            // 0.01, since the ring is worn but not activated.
            bool okE = ringEnv != null && ringEnv.Affixes
                .Where(a => a.Target == LootCatalog.Target.Activation)
                .All(a => !have.Values.TryGetValue(a.Stat, out float v) || Mathf.Abs(v) < 0.01f);
            if (!okE)
            {
                problems++;
            }
            Say("worn, not activated: properties absent from the character -> " + (okE ? "PASS" : "FAIL"));
            Say(problems == 0 ? "ALL PASS" : problems + " FAIL");
            // The log goes to the Out file only when it is set; the game quits afterwards either
            // way.
            if (!string.IsNullOrEmpty(Out))
            {
                File.WriteAllText(Out, sb.ToString());
            }
            yield return new WaitForSecondsRealtime(1f);
            Application.Quit();

            void Say(string line)
            {
                // Each row goes both to the file buffer and to the normal output.
                sb.AppendLine(line);
                Line(line);
            }
        }
    }
}
