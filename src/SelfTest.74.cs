/*
 * Each coroutine here exercises one feature in the running world, logs what it sees next to the
 * expected value through Line, and captures screenshots with Shot. The steps change live state,
 * such as the window mode, allocated nodes, the world's difficulty level, ZDO records and spawned
 * objects, and most of them put that state back before they finish. Their waits let the world
 * react between an action and its check, so changing the order of steps or yields changes what
 * gets measured. SpawnDump is plain and synchronous: it only reads item prefabs and logs them.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using PassiveTree.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Opens the tree window, switches it to the crafting tree, screenshots it, then checks the
        /// points explainer, a pinned tooltip and node taking before it switches back to the
        /// passive tree.
        /// </summary>
        static IEnumerator CraftWinStep(Player p)
        {
            var w = TreeWindow.Instance;
            var cp = Progress.Current?.Craft;
            if (w == null || cp == null) { Line("  no window or craft progress"); yield break; }
            w.Open();
            // Polls at most 40 times at 0.25 s, so it waits no more than 10 s while the window
            // builds; realtime waits keep running when the time scale is paused.
            for (int i = 0; i < 40 && w.Building; i++) yield return new WaitForSecondsRealtime(0.25f);
            w.TestCraft(true);
            for (int i = 0; i < 40 && w.Building; i++) yield return new WaitForSecondsRealtime(0.25f);
            // A fixed settle delay after the build finishes, so the screenshot shows the finished
            // tree.
            yield return new WaitForSecondsRealtime(4f);
            yield return Shot("craft-window", 0.5f);
            // "what do these points do" explainer
            Line("  craft points info: " + w.TestCraftInfoHit());
            Line("  craft points info opens: " + w.TestShowCraftPointsInfo());
            yield return Shot("craft-points-info", 0.5f);
            // a hovered rune-carver node: pin a node's tooltip like hovering it
            if (CraftTree.SearchNodes.TryGetValue("own453", out var rcn))
            {
                // The tooltip is pinned only for the screenshot, then unpinned and hidden so it
                // does not carry over into later shots.
                w.PinTooltip(rcn);
                yield return Shot("craft-runecarver-tip", 0.8f);
                w.UnpinTooltip();
                w.HideTooltipIfFree();
            }
            Line("  fog off " + CraftFog.Off + ", dev " + CraftFog.Dev);
            // take a few affordable rune-carver nodes (entry skipped), check they appear, then
            // give the points back.
            var entryLinked = new HashSet<string>();
            // Collects the ids of nodes with a direct link to an entry node, checking both ends of
            // each link: link (E, A) with E an entry adds A, and link (B, E) adds B.
            foreach (var l in CraftTree.Links)
            {
                if (CraftTree.Nodes.TryGetValue(l.Key, out var ca) && ca.Entry) entryLinked.Add(l.Value);
                if (CraftTree.Nodes.TryGetValue(l.Value, out var cb) && cb.Entry) entryLinked.Add(l.Key);
            }
            // Keeps rune-carver nodes next to an entry node that are neither entries nor
            // keystones; a null Prof is treated as empty, so it never matches "rune".
            var rcs = CraftTree.Nodes.Values.Where(n => (n.Prof ?? "").IndexOf("rune", System.StringComparison.OrdinalIgnoreCase) >= 0
                && !n.Entry && n.Size != NodeSize.Keystone && entryLinked.Contains(n.Id)).ToList();
            int taken = 0; string first = null;
            foreach (var n in rcs)
            {
                // Each successful Take is undone at once by Drop, so the sample spends no points;
                // failed takes are not counted, and the loop stops after three successes.
                if (cp.Take(n.Id)) { taken++; first = first ?? n.Id; cp.Drop(n.Id); }
                if (taken >= 3) break;
            }
            Line("  quests on " + CraftTree.Quests + " (expected False), runecarver nodes " + rcs.Count
                + ", takeable sample " + taken + " (first " + first + "), points " + cp.Available);
            // Switches the window back to the passive tree and closes it if it is still open, so
            // later steps start without the window.
            w.TestCraft(false);
            if (TreeWindow.IsOpen) w.Toggle();
            // Finds the first passive option with a move speed mod whose first gate is Encumbered;
            // only Gates[0] is looked at, so a later Encumbered gate does not match.
            var first1 = Tree.Nodes.Values.Where(n => n.Options != null)
                .SelectMany(n => n.Options)
                .FirstOrDefault(o => o.Mods.Exists(m => m.Key == Stat.MoveSpeedPct && m.Gates != null
                    && m.Gates.Length > 0 && m.Gates[0].When == Condition.Encumbered));
            if (first1 != null) Line("  option '" + first1.Name + "': " + StatText.DescribeAll(first1.Mods));
            // the keystone's tool tier tracks the bosses slain (plain 3 before any)
            if (Tree.Nodes.TryGetValue("own13705", out var spine))
                Line("  keystone own13705 '" + spine.Name + "' " + spine.Size + ": "
                    + string.Join(", ", spine.Mods.Select(m => m.Key + "=" + m.Value))
                    + "; fist tool tier now " + (3 + Dungeons.BossesSlain));
            else Line("  keystone own13705 not in the tree");
        }

        // ---- vanilla creature level and menu preset ----
        static IEnumerator VCombatStep()
        {
            // The starting level is kept so the world can be put back on it at the end.
            int was = VanillaCombat.Current;
            Line("  world now: " + VanillaCombat.Name(was) + ", marked " + VanillaCombat.Marked);
            // an old world forced very hard is only marked and left alone
            VanillaCombat.TestPut(4); VanillaCombat.TestDecide(false);
            // TestPut(4) then TestDecide(false) runs the decision as for an existing world; the
            // expected result is that level 4 stays as it is and the world is only marked.
            Line("  old world forced very hard -> " + VanillaCombat.Name(VanillaCombat.Current)
                + " (expected Very hard, untouched), marked " + VanillaCombat.Marked);
            // The same path for an existing world on level 1, which is expected to stay Easy.
            VanillaCombat.TestPut(1); VanillaCombat.TestDecide(false);
            Line("  old world on easy -> " + VanillaCombat.Name(VanillaCombat.Current) + " (expected Easy)");
            // a fresh world keeps hard, or makes it in the menu
            VanillaCombat.TestPut(2); VanillaCombat.TestDecide(true);
            // The expectation is level 4 when the chosen preset is 3 or more; otherwise it is the
            // configured Level, with values above 4 falling back to 2. With preset 2 and Level 3
            // the expectation is Hard; with Level 7 it is Normal.
            Line("  new world left normal -> " + VanillaCombat.Name(VanillaCombat.Current)
                + " (expected " + VanillaCombat.Name(DifficultyPreset.Chosen.Value >= 3
                    ? 4 : (VanillaCombat.Level.Value > 4 ? 2 : VanillaCombat.Level.Value)) + ")");
            VanillaCombat.TestPut(3); VanillaCombat.TestDecide(true);
            Line("  new world made hard in the menu -> " + VanillaCombat.Name(VanillaCombat.Current)
                + " (expected Hard)");
            // the host's menu commit lands on every machine and nothing pushes it back
            int keepLevel = VanillaCombat.Level.Value;
            // Level.Value is captured on the line above so it can be written back after the two
            // preset picks below.
            VanillaCombat.TestPut(2); VanillaCombat.PresetPicked(4);
            Line("  host picked Merciless -> " + VanillaCombat.Name(VanillaCombat.Current)
                + " (expected Very hard)");
            VanillaCombat.TestPut(2); VanillaCombat.PresetPicked(2);
            Line("  host picked Normal -> " + VanillaCombat.Name(VanillaCombat.Current)
                + " (expected Normal, untouched)");
            // restore the world's level
            VanillaCombat.Level.Value = keepLevel;
            // After picking easy, the step waits 8 s of game time to show that nothing resets the
            // level during that time.
            VanillaCombat.Picked(1);
            yield return new WaitForSeconds(8f);
            Line("  host picked easy, 8 s later -> " + VanillaCombat.Name(VanillaCombat.Current)
                + " (expected Easy, nothing pushes it back)");
            // Only a starting level of 4 or less is picked again; a larger one is not restored, so
            // the world stays on the last level picked.
            if (was <= 4) VanillaCombat.Picked(was);
            Line("  restored: " + VanillaCombat.Name(VanillaCombat.Current));
        }

        // ---- witness bond anchored to the world start (needs a character entered) ----
        static IEnumerator WitnessStep(Player p)
        {
            // The start stones' position is the anchor for every distance this step logs.
            bool have = ZoneSystem.instance.GetLocationIcon("StartTemple", out var startPos);
            Line("  start stones found " + have + ", player from start "
                + Utils.DistanceXZ(p.transform.position, startPos).ToString("0") + " m");
            // 600 m from the stones, drop the witness records, wait for the check to run there
            p.TeleportTo(startPos + new Vector3(600f, 0f, 600f), Quaternion.identity, true);
            // The teleport above lands about 849 m from the stones horizontally (the square root
            // of 600² + 600²); the wait gives that area time to load before the records are
            // removed.
            yield return new WaitForSeconds(8f);
            int before = Zdos("pov_path_altar");
            var wds = new List<ZDO>();
            int swept = 0;
            // The iterative query returns false until its sweep is done and keeps its place in
            // swept, so this loop finishes the whole sweep in one frame.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("pov_path_altar", wds, ref swept)) { }
            foreach (var z in wds) ZDOMan.instance.DestroyZDO(z);
            yield return new WaitForSeconds(1f);
            Line("  witness records " + before + " -> removed, now " + Zdos("pov_path_altar"));
            // Polls once a second for up to 40 s and stops early as soon as a record exists again.
            float until = Time.time + 40f;
            while (Time.time < until && Zdos("pov_path_altar") == 0) yield return new WaitForSeconds(1f);
            wds.Clear();
            swept = 0;
            // The list and the cursor were reset above; without that the second sweep would
            // continue from the old cursor and add to the old list.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("pov_path_altar", wds, ref swept)) { }
            Line("  after waiting far from the start: witness records " + wds.Count
                + (wds.Count > 0 ? ", " + Utils.DistanceXZ(wds[0].GetPosition(), startPos).ToString("0.0")
                    + " m from the start stones" : "") + " (expected 1, ~6.5 m)");
            // Back beside the stones, the 10 s wait lets nearby objects load; the count below is
            // of instantiated objects, not of ZDO records.
            p.TeleportTo(startPos + new Vector3(0f, 2f, -4f), Quaternion.identity, true);
            yield return new WaitForSeconds(10f);
            int loaded = Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)
                .Count(v => v != null && Utils.GetPrefabName(v.gameObject) == "pov_path_altar");
            Line("  back at the start: witness objects loaded " + loaded);
            yield return Shot("witness-back", 0.5f);
        }

        // ---- per-method timing: which CALLS eat the FPS, and who calls them ----
        static IEnumerator PerfStep(Player p)
        {
            // Spawns two of each of the six prefabs, so twelve creatures at most, each on a random
            // heading at GbClear or GbClear + 4 m; prefabs that are not found are skipped.
            string[] crowd = { "Greyling", "Greydwarf", "Neck", "Boar", "Skeleton", "Greydwarf_Elite" };
            foreach (string pf in crowd) for (int n = 0; n < 2; n++)
                {
                    var prefab = ZNetScene.instance.GetPrefab(pf);
                    if (prefab != null) Object.Instantiate(prefab, p.transform.position
                        + Quaternion.Euler(0f, Random.value * 360f, 0f) * Vector3.forward * (GbClear + n * 4f),
                        Quaternion.identity);
                }
            yield return new WaitForSeconds(3f);
            // Timing wraps are installed only after the crowd has had 3 s to settle, and Start
            // returns how many methods it wrapped.
            int wrapped = PerfDeep.Start();
            Line("  wrapped patch methods: " + wrapped);
            // God mode keeps the crowd from killing the player during the 25 s of per-frame
            // sampling.
            p.SetGodMode(true);
            float until = Time.time + 25f;
            while (Time.time < until) yield return null;       // sample the loaded crowd
            // The report has several lines, and each one is indented to match the log.
            Line("  " + PerfDeep.Report(30).Replace("\n", "\n  "));
            PerfDeep.Stop();
        }

        // ---- base jewel magic: each base rolls like its gear, and the icons exist ----
        // also prints every jewel (gear) application, socketing sample and expected stat change
        static IEnumerator BaseJewelsStep(Player p)
        {
            // A fixed seed makes the rolls repeat from run to run, as long as the calls that use
            // rng keep the same order.
            var rng = new System.Random(7);
            foreach (var k in Jewels.Bases)
            {
                var jw = GiveRaw(p, k.Id);
                // Each jewel base is rolled as a level 110 rare; when the roll fails, the reason
                // is logged in place of the mods.
                bool ok = Loot.LootRoller.Generate(jw, 110, ItemRarity.Rare, 0f, rng, "selftest", out string why);
                Line("  " + k.Name + " [" + Loot.ItemTags.Of(jw) + "] " + (ok
                    ? Rarity.Of(jw).ToString() + ": " + jgi(jw) : "not generated: " + why));
            }
            string jwhy;
            // A second set of level 60 magic jewels and the unique are only given so they appear
            // in the inventory screenshot; their roll results are ignored.
            foreach (var k in Jewels.Bases) Loot.LootRoller.Generate(GiveRaw(p, k.Id), 60, ItemRarity.Magic, 0f, rng, "selftest", out jwhy);
            GiveRaw(p, "PT_Jewel_TearOfTheMistMother");
            // every jewel base and the unique have an icon
            foreach (var z in Jewels.Bases.Concat(new[] {
                Jewels.All.First(x => x.Id == "PT_Jewel_TearOfTheMistMother") }))
            {
                // A missing icon is logged as NONE rather than skipped, and First throws if the
                // unique is absent from the catalogue.
                var ic = Jewels.IconOf(z);
                Line("  icon " + z.Name + ": " + (ic != null ? ic.rect.width + "x" + ic.rect.height : "NONE"));
            }
            InventoryGui.instance?.Show(null, 1);
            yield return Shot("jewels-inventory", 1f);
            InventoryGui.instance?.Hide();
            // overflow 150%: distribution over projectile counts (should be ~0/50/50/0)
            var dist = new int[4];
            // Takes 4000 samples at 150% overflow and clamps each into 0..3, so an out-of-range
            // count lands at either end instead of indexing outside the array; an even split of 1
            // and 2 gives about 2000 each.
            for (int i = 0; i < 4000; i++) dist[Mathf.Clamp(ProjectileMods.Overflow(1.5f), 0, 3)]++;
            Line("  overflow 150%: 0=" + dist[0] + " 1=" + dist[1] + " 2=" + dist[2] + " 3=" + dist[3]
                + " (expected ~0/2000/2000/0)");
            // a jewel never drops a count or an overflow mechanic (scans the catalogue, not a
            // proc-drop count, so a straggling earlier step can't skew it)
            PassiveTree.Loot.LootCatalog.Find("");
            int banned = 0;
            foreach (var a in PassiveTree.Loot.LootCatalog.Affixes)
            {
                // Only jewel affixes are checked; affixes whose ids do not start with "jewel." are
                // skipped.
                if (!a.Id.StartsWith("jewel.")) continue;
                foreach (var m in a.Mods)
                {
                    string t = m.Stat.ToString();
                    // Any stat name with "Projectile" counts as banned unless it also contains
                    // "Speed", so ProjectileSpeed passes and ProjectileCount does not; ExtraArrow
                    // names, ExtraBolts and the pierce, chain and bounce chances count too.
                    if ((t.Contains("Projectile") && !t.Contains("Speed")) || t.StartsWith("ExtraArrow")
                        || t == "ExtraBolts" || t.EndsWith("PierceChance")
                        || t.EndsWith("ChainChance") || t.EndsWith("BounceChance")) banned++;
                }
            }
            Line("  projectile count mechanics on jewels: " + banned + " (expected 0)");
            // overflow on a bow: affixes seen on rolled bows, to confirm the % projectile chances appear
            foreach (var prefab in new[] { "Bow", "CrossbowArbalest", "StaffFireball", "SpearFlint", "SwordIron" })
            {
                var seen = new Dictionary<string, int>();
                // Each trial rolls a fresh Clone of the prefab's item data at level 110 rare; a
                // prefab without item data ends the loop, and then "none" is logged.
                for (int t = 0; t < 300; t++)
                {
                    var bow = ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData?.Clone();
                    if (bow == null) break;
                    Loot.LootRoller.Generate(bow, 110, ItemRarity.Rare, 0f, rng, "selftest", out string w);
                    var env = Loot.GearEnvelope.Of(bow);
                    // Tallies weapon affixes whose definition id ends in "-chance", keyed by that
                    // id.
                    if (env != null) foreach (var af in env.Affixes)
                            if (af.Def != null && af.Def.EndsWith("-chance") && af.Def.StartsWith("weapon."))
                                seen[af.Def] = seen.TryGetValue(af.Def, out var n) ? n + 1 : 1;
                }
                Line("  " + prefab + " overflow affixes in 300 rares: "
                    + (seen.Count == 0 ? "none" : string.Join(", ", seen.Select(kv => kv.Key + "=" + kv.Value))));
            }
            // rune item effects on a base, where the base has room
            var b = GiveRaw(p, Jewels.Bases[0].Id);
            // The first base is rolled as a low common first, so the rune has a mostly empty item
            // to act on; either the matched text or the failure text is logged.
            Loot.LootRoller.Generate(b, 30, ItemRarity.Common, 0f, rng, "selftest", out jwhy);
            bool okr = Loot.RuneActions.Apply("PT_RuneOfSpark", b, out string matched, out string fail, null);
            Line("  blank " + Jewels.Bases[0].Name + " + Rune of Spark: " + okr + " (" + (matched ?? fail)
                + ") -> " + Rarity.Of(b) + ": " + jgi(b));
            // socketing a jewel adds its first mod to the stats

            var pr = Progress.Current;
            // Takes the lowest-id socket node, and First throws if the tree has none; had records
            // whether it was already allocated, so cleanup removes it only if this step added it.
            var socket = Tree.Nodes.Values.Where(n => n.Size == NodeSize.Socket).OrderBy(n => n.Id).First();
            bool had = pr.Allocated.Contains(socket.Id);
            pr.Allocated.Add(socket.Id);
            var gemA = GiveRaw(p, "PT_Jewel_BloodSeal");
            Loot.LootRoller.Generate(gemA, 110, ItemRarity.Rare, 0f, rng, "selftest", out jwhy);
            var gemARolled = Loot.GearEnvelope.Of(gemA);
            var m0 = gemARolled.Affixes[0].ModAt(0);
            // A null Overs list is read as an empty set of subjects, so the stat is read without
            // subjects.
            float before = pr.Stats.Get(m0.Key == Stat.MaxHealth ? Stat.MaxHealthFlat : m0.Key,
                Subjects.Of(m0.Overs ?? new Subject[0]));
            // The gem leaves the inventory once it is placed, and the half-second wait lets the
            // stats be recomputed before the after value is read.
            Jewels.Place(p, socket.Id, Jewels.Gem.Of(gemA), true);
            p.GetInventory().RemoveItem(gemA);
            yield return new WaitForSecondsRealtime(0.5f);
            float after = pr.Stats.Get(m0.Key, Subjects.Of(m0.Overs ?? new Subject[0]));
            Line("  socketed Blood Seal: '" + StatText.DescribeMod(m0) + "' " + m0.Key + " " + before.ToString("0.###")
                + " -> " + after.ToString("0.###") + " (expected +" + m0.Value.ToString("0.###") + ")");
            // Cleanup mirrors the setup: the gem is taken out, the node is unallocated only if
            // this step allocated it, and AfterChange recomputes from that state.
            Jewels.TakeOut(p, socket.Id);
            if (!had) pr.Allocated.Remove(socket.Id);
            pr.AfterChange();
            // how often a drop becomes a jewel
            string[] kinds = { "creature", "elite", "boss", "chest", "dungeon-chest" };
            foreach (var kind in kinds)
            {
                // Each source kind runs 20000 events with its own seed-11 generator, so every kind
                // sees the same random stream; EventId differs for each event. The rate is 100 ×
                // got / n, so 150 jewels gives 0.75%.
                int n = 20000, got = 0; var rarities = new Dictionary<ItemRarity, int>();
                var rngb = new System.Random(11);
                for (int i = 0; i < n; i++)
                {
                    var c = new Loot.LootDrops.Context { Source = kind, Level = 60, Gate = p, Biome = "Meadows", EventId = "t" + i };
                    foreach (var r in Loot.LootDrops.Roll(c, rngb)) if (r.Jewel)
                        {
                            got++; rarities[r.Rarity] = rarities.TryGetValue(r.Rarity, out var v) ? v + 1 : 1;
                        }
                }
                Line("  " + kind + ": " + got + " jewels in " + n + " events = " + (100f * got / n).ToString("0.00")
                    + "% per event; " + string.Join(", ", rarities.Select(kv => kv.Key + " " + kv.Value)));
            }
            yield return null;
        }

        static IEnumerator GoldGateStep(Player p)
        {
            // Adds the stat that the gate prefab needs; the checks below then read the prefab, its
            // faces and its build cost.
            Progress.Current.Stats.Add(Stat.GoldlightGate, 1f);      // unlocks the prefab
            var church = ZNetScene.instance.GetPrefab("PT_GoldlightGate");
            var pc = church != null ? church.GetComponent<Piece>() : null;
            Line("  prefab " + (church != null) + ", in portal hashes "
                + Game.instance.PortalPrefabHash.Contains(GoldlightGate.Hash)
                + ", faces " + (church != null ? church.GetComponentsInChildren<GoldlightGate.Face>(true).Length : 0)
                + ", cost " + (pc != null
                    ? string.Join(", ", pc.m_resources.Select(r => r.m_resItem.name + " x" + r.m_amount))
                    : "-"));
            // The forward vector is flattened so the gate stands 5 m ahead on the ground;
            // LookRotation(-fwd) turns its front toward the player.
            var fwd = p.transform.forward; fwd.y = 0; fwd.Normalize();
            var at = p.transform.position + fwd * 5f;
            ZoneSystem.instance.GetGroundHeight(at, out float gy); at.y = gy;
            var gateGo = Object.Instantiate(church, at, Quaternion.LookRotation(-fwd));
            var gate = gateGo.GetComponent<TeleportWorld>();
            gateGo.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tag, "Gold");
            // a plain wood portal 120 m to the side
            var far = p.transform.position + p.transform.right * 120f;
            // The wood portal stands 120 m to the player's right on the ground, and its tag is the
            // name the link is expected to show.
            ZoneSystem.instance.GetGroundHeight(far, out float fy); far.y = fy;
            var woodGo = Object.Instantiate(ZNetScene.instance.GetPrefab("portal_wood"), far, Quaternion.identity);
            var woodZdo = woodGo.GetComponent<ZNetView>().GetZDO();
            woodZdo.Set(ZDOVars.s_tag, "Far Meadow");
            var gateZdo = gateGo.GetComponent<ZNetView>().GetZDO();
            // Waits 1.5 s before reading the portal list so both new objects can register.
            yield return new WaitForSecondsRealtime(1.5f);
            // The gate's ZDO is expected to be absent from the vanilla pairing list while the wood
            // portal's ZDO is present.
            Line("  pairing list hides the gate: " + !ZDOMan.instance.GetPortalList().Contains(gateZdo)
                + "; wood portal listed " + ZDOMan.instance.GetPortalList().Contains(woodZdo));
            Line("  listed for the map: " + string.Join(", ", GoldlightGate.Local()
                .Select(g => (g.Gold ? "gate " : "") + g.Tag)));
            // the two things the player actually sees
            var face = gateGo.GetComponentInChildren<GoldlightGate.Face>();
            Line("  hover: " + (face != null ? face.GetHoverText().Replace("\n", " | ") : "no face"));
            jgj(gateGo, "gate");
            jgj(woodGo, "vanilla");
            yield return Shot("goldgate-look", 0.6f);
            GoldlightGateMap.Open(gate);
            yield return new WaitForSecondsRealtime(1f);
            yield return Shot("goldgate-map-empty", 0.3f);
            // inscribe while the map is open
            GoldlightGate.Inscribe(gateZdo.m_uid, woodZdo.m_uid);
            yield return new WaitForSecondsRealtime(1.5f);
            var link = GoldlightGate.LinkOf(gateZdo);
            Line("  inscribed: valid " + link.Valid + ", name '" + link.Name + "', at " + Vector3.Distance(link.Pos, far)
                .ToString("0.00") + " m from the portal (expected True, 'Far Meadow', 0), target found " + gate.TargetFound());
            yield return Shot("goldgate-map-linked", 0.8f);
            // Switching the minimap to small mode should also close the gate map, and the next
            // line checks that.
            Minimap.instance.SetMapMode(Minimap.MapMode.Small);
            yield return new WaitForSecondsRealtime(0.5f);
            Line("  map closed: " + !GoldlightGateMap.IsOpen);
            // walk through: lands at the far portal
            gate.Teleport(p);
            yield return new WaitForSecondsRealtime(4f);
            Line("  walked through: " + Vector3.Distance(p.transform.position, far).ToString("0.0")
                + " m from the far portal (expected under 4)");
            // destroy the far portal: the link clears with it
            if (woodGo != null) ZNetScene.instance.Destroy(woodGo); else ZDOMan.instance.DestroyZDO(woodZdo);
            GoldlightGate.CheckNow();
            yield return new WaitForSecondsRealtime(1.5f);
            Line("  far portal destroyed: link valid " + GoldlightGate.LinkOf(gateZdo).Valid + " (expected False)");
            // Removes the gate this step spawned.
            ZNetScene.instance.Destroy(gateGo);
        }

        /// <summary>
        /// Lists every item prefab's on-hit spawns as pipe-separated "SPAWN|prefab|detail" lines;
        /// chances are scaled by 100 with format "0.#", so 0.25 prints as 25.
        /// </summary>
        static void SpawnDump()
        {
            Line("== spawn on hit");
            foreach (var go in ObjectDB.instance.m_items)
            {
                var drop = go != null ? go.GetComponent<ItemDrop>() : null;
                if (drop == null) continue;
                var shr = drop.m_itemData.m_shared; string nm = go.name; var rows = new List<string>();
                if (shr.m_attackStatusEffect != null) rows.Add("status on hit " + (shr.m_attackStatusEffectChance * 100)
                    .ToString("0.#") + "% " + shr.m_attackStatusEffect.name);
                if (shr.m_spawnOnHit != null) rows.Add("item spawnOnHit " + jgm(shr.m_spawnOnHit));
                if (shr.m_spawnOnHitTerrain != null) rows.Add("item spawnOnHitTerrain " + jgm(shr.m_spawnOnHitTerrain));
                // Pairs each attack with a label; a null attack is skipped, and an attack's
                // spawnOnHit is listed only when its chance is above zero.
                foreach (var atk in new[] { ("primary", shr.m_attack), ("secondary", shr.m_secondaryAttack) })
                {
                    var an = atk.Item1; var a = atk.Item2;
                    if (a == null) continue;
                    if (a.m_spawnOnHit != null && a.m_spawnOnHitChance > 0)
                        rows.Add(an + " attack spawnOnHit " + (a.m_spawnOnHitChance * 100).ToString("0.#")
                            + "% " + jgm(a.m_spawnOnHit));
                    if (a.m_spawnOnTrigger != null) rows.Add(an + " attack spawnOnTrigger " + jgm(a.m_spawnOnTrigger));
                    // Projectile details are listed only when the attack's projectile object has a
                    // Projectile component; null entries in randomSpawnOnHit are left out.
                    var proj = a.m_attackProjectile != null ? a.m_attackProjectile.GetComponent<Projectile>() : null;
                    if (proj == null) continue;
                    if (proj.m_spawnOnHit != null) rows.Add(an + " projectile " + a.m_attackProjectile.name
                        + " spawnOnHit " + (proj.m_spawnOnHitChance * 100).ToString("0.#") + "%"
                        + (proj.m_spawnOnTtl ? " (also on ttl)" : "") + " " + jgm(proj.m_spawnOnHit));
                    if (proj.m_randomSpawnOnHit != null && proj.m_randomSpawnOnHit.Count > 0)
                        rows.Add(an + " projectile " + a.m_attackProjectile.name + " randomSpawnOnHit "
                            + string.Join(", ", proj.m_randomSpawnOnHit.Where(g => g != null).Select(g => jgm(g))));
                }
                foreach (var r in rows) Line("SPAWN|" + nm + "|" + r);
            }
        }
    }
}
