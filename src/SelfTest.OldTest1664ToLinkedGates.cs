/*
 * Four coroutine self-tests of a partial SelfTest class, each bracketed by ErrStart and ErrStop
 * and each ending with a summary line that prints OK when its bad counter stayed at zero. Test1664
 * stamps staff items under different durability stat rows and compares the stamped and maximum
 * durability. OpenFallen places a jewel on the tree node under the player, checks which nodes it
 * converts, then removes it and compares node data and icons with snapshots. Test1680 steps a
 * chest-refill enumerator and replays a native dungeon room to test restoring its piles, and
 * TestLinkedGates simulates a late link snapshot through private GoldlightGate fields. Three of
 * the four undo their world and progress changes in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree {
public static partial class SelfTest {
    /// <summary>
    /// For each of three staff prefabs, clones its item data and stamps it twice: once expecting
    /// only the general 0.30 durability bonus, and once expecting 1.34 to pass through uncapped.
    /// </summary>
    static System.Collections.IEnumerator Test1664(Player p) {
        ErrStart(); int bad = 0;
        Clear(p);
        Rows();
        foreach (var prefab in new[] { "StaffFireball", "StaffIceShards", "PT_StaffBoneCall" }) {
            var data = ObjectDB.instance.GetItemPrefab(prefab);
            Check(data != null, $"t1750 staff exists {prefab}", ref bad);
            // A missing prefab is reported by the Check above and skipped, so the remaining staffs
            // are still tested.
            if (data == null) continue;
            var item = data.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = data; item.m_customData.Clear();
            Rows();
            float baseMax = item.GetMaxDurability(), oldInc = DurabilityAffixes.Increased(item);
            // Both a general stat and an armor-specific stat are active here, and the staff must
            // pick up only the general 0.30.
            Rows(new Mod(Stat.CraftDurabilityPct, .30f), new Mod(Stat.ArmorCraftDurabilityPct, 1.04f));
            ItemAffixes.Stamp(item);
            float shown = ItemAffixes.Durability(item);
            Check(CraftEquipment.Has(item, "runecarver") && !CraftEquipment.Has(item, "armorer")
                && Mathf.Abs(shown - .30f) < .001f, $"t1750 {prefab} receives general 30%, not Tanner-only 104%", ref bad);
            // A value well above the earlier 0.30 shows whether any cap clamps the stamped figure.
            Rows(new Mod(Stat.CraftDurabilityPct, 1.34f));
            ItemAffixes.Stamp(item);
            // The expected maximum adds 1.34 to the increase already present: with baseMax 200 and
            // oldInc 0 it is 200 × (1 + 0 + 1.34) / 1 = 468.
            bool capExtends = Mathf.Abs(ItemAffixes.Durability(item) - 1.34f) < .001f
                && Mathf.Abs(item.GetMaxDurability() - baseMax * (1 + oldInc + 1.34f) / (1 + oldInc)) < .01f;
            Check(capExtends, $"t1750 {prefab} accepts 134% general durability without a 30% cap; stamp={ItemAffixes.Durability(item)}, base={baseMax}, current={item.GetMaxDurability()}, stat={Progress.Current.Stats.Get(Stat.CraftDurabilityPct)}", ref bad);
        }
        // There is no finally here, so this reset runs only if the loop completes.
        Clear(p); Rows();
        yield return W(.1f); Line("  admindurability1024: " + (bad == 0 ? "OK" : bad + " problem(s)"));
        Line("  errors: " + ErrStop());
    }

    /// <summary>
    /// Waits for the tree window to finish building before taking snapshots, because the node views
    /// and sprites captured below must exist first.
    /// </summary>
    static System.Collections.IEnumerator OpenFallen(Player p) {
        ErrStart(); int bad = 0;
        Clear(p); Rows();
        UI.TreeWindow.Ensure(); var win = UI.TreeWindow.Instance; win.Open();
        yield return W(5f);
        while (win.Building) yield return W(.5f);
        Progress prog = Progress.Current;
        var beforeAlloc = new HashSet<string>(prog.Allocated);
        var beforeChoices = new Dictionary<string, int>(prog.Choices);
        // Mods are copied with ToArray, so later changes to a node's mod list cannot alter this
        // baseline.
        var original = Tree.Nodes.ToDictionary(k => k.Key, k => (Name: k.Value.Name, Icon: k.Value.Icon, Mods: k.Value.Mods.ToArray()));
        // Passing true includes inactive children, so views that are currently hidden still record
        // their sprite.
        var icons = win.GetComponentsInChildren<UI.NodeView>(true).Where(v => v.Node != null && v.Icon != null)
            .ToDictionary(v => v.Node.Id, v => v.Icon.sprite);
        var item = GiveRaw(p, "PT_Jewel_HeartOfFallenRunes");
        LootAffixes.EnsureRolled(item, false);
        item.m_customData.Remove("pt.unid");
        var gem = Jewels.Gem.Of(item);
        float radius = Jewels.RadiusOf(gem);
        // Picks a node whose box contains the local player's position and prefers names with a
        // signed percentage such as "+12.5%", since descending order on a bool puts true first;
        // First throws when no box contains the player.
        Node node = Tree.Nodes.Values
            .Where(n => Tree.NodeBox(n.Pos, .45f).Contains(Player.m_localPlayer.transform.position))
            .OrderByDescending(n => System.Text.RegularExpressions.Regex.IsMatch(n.Name, @"([+-]\d+(?:\.\d+)?%)")).First();
        try {
            // The node is allocated before the gem goes in; the finally block restores allocations
            // from the snapshot.
            prog.Allocated.Add(node.Id);
            Jewels.Place(p, node.Id, gem, true);
            yield return W(3f);
            // Nodes that FallenRunes reports a source for are the ones the placed jewel converted.
            string[] fallen = Tree.Nodes.Values
                .Where(n => FallenRunes.SourceOf(n.Id) != null).Select(n => n.Id).ToArray();
            Check(fallen.Length > 0, "t1753 heart transforms nodes: " + fallen.Length, ref bad);
            // Allocating at most two converted nodes leaves any others unallocated, so the restore
            // check covers both states.
            foreach (string id in fallen.Take(2)) prog.Allocated.Add(id);
            prog.AfterChange(); win.TestFocus(node.Pos, .5f); yield return Shot("t1753-heart-in", 1f);
            // A second Build must not discard the recorded sources of converted nodes.
            Tree.Build();
            Check(fallen.All(id => FallenRunes.SourceOf(id) != null), "t1753 redundant Build preserves conversion history", ref bad);
            Jewels.LiftView(node.Id); Jewels.Drop();
            Jewels.TakeOut(p, node.Id);
            yield return W(4f);
            // A node fails if it is missing from either the snapshot or the current tree, or if
            // its name, icon or mod sequence differs.
            Check(fallen.All(id => original.TryGetValue(id, out var was) && Tree.Nodes.TryGetValue(id, out var n)
                    && n.Name == was.Name && n.Icon == was.Icon && n.Mods.SequenceEqual(was.Mods)),
                "t1753 removing heart restores allocated and unallocated node data", ref bad);
            var now = win.GetComponentsInChildren<UI.NodeView>(true).Where(v => v.Node != null && v.Icon != null)
                .ToDictionary(v => v.Node.Id, v => v.Icon.sprite);
            // Only nodes that had a visible icon before placement are compared, so converted nodes
            // without a view do not fail.
            Check(fallen.Where(icons.ContainsKey).All(id => now.TryGetValue(id, out var sprite) && sprite == icons[id]), "t1753 visible node icons return to their original sprites", ref bad);
            yield return Shot("t1753-heart-out", .5f);
        } finally {
            // Takes the gem out only if it is still in place, covering runs that failed before the
            // TakeOut above.
            if (Jewels.GemIn(p, node.Id) != null) Jewels.TakeOut(p, node.Id);
            prog.Allocated.Clear(); prog.Allocated.UnionWith(beforeAlloc);
            prog.Choices.Clear();
            // Choices is refilled in place, so anything holding this dictionary sees the restored
            // entries.
            foreach (var c in beforeChoices) prog.Choices[c.Key] = c.Value;
            prog.AfterChange(); win.Close();
            Clear(p); Rows();
        }
        Line("  adminfallen1024: " + (bad == 0 ? "OK" : bad + " problem(s)"));
        Line("  errors: " + ErrStop());
    }

    /// <summary>
    /// First measures the chest refill enumerator one step at a time, then places a native
    /// hole_room03 far above the player to test trash-pile restoration.
    /// </summary>
    static System.Collections.IEnumerator Test1680(Player p) {
        ErrStart(); int bad = 0;
        var made = new List<GameObject>();
        var pos = p.transform.position + Vector3.forward * 4;
        var box = new Bounds(pos, new Vector3(12, 12, 12));
        try {
            // Four treasure chests a metre apart plus one player-created wood chest, all inside
            // the 12-unit box centred four units ahead.
            for (int i = 0; i < 4; i++) made.Add(UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("TreasureChest_blackforest"), pos + Vector3.right * i, Quaternion.identity));
            var player = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), pos - Vector3.right * 2, Quaternion.identity);
            made.Add(player); player.GetComponent<Piece>().SetCreator(p.GetPlayerID());
            // Emptying every inventory lets the checks tell refilled chests from untouched ones.
            yield return W(.5f); foreach (var go in made) go.GetComponent<Container>().GetInventory().RemoveAll();
            int changed = 0, frames = 0; double worst = 0;
            // Each MoveNext is timed on its own and worst keeps the slowest; frames counts steps
            // after which the frame counter advanced, so at least four means the work was spread
            // across frames.
            var steps = DungeonReawaken.ReawakenSteps(box).GetEnumerator();
            // The using block disposes the enumerator whether the loop ends by break or by an
            // exception.
            using (steps) while (true) {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                bool more = steps.MoveNext(); sw.Stop(); worst = Math.Max(worst, sw.Elapsed.TotalMilliseconds);
                if (!more) break;
                changed += steps.Current;
                int last = Time.frameCount;
                yield return null;
                if (Time.frameCount > last) frames++;
            }
            Check(changed >= 4 && frames >= 4 && made.Take(4).All(go => go.GetComponent<Container>().GetInventory().NrOfItems() > 0),
                $"t1680 chest refill yields between objects: changed={changed}, frames={frames}, slowest step={worst:0.00} ms", ref bad);
            Check(player.GetComponent<Container>().GetInventory().NrOfItems() == 0, "t1680 player chest remains untouched", ref bad);
        } finally {
            foreach (var go in made) if (go) ZNetScene.instance.Destroy(go);
        }
        // The second part needs the room's prefab entry; without it only the failed Check is
        // recorded.
        var rr = DungeonDB.GetRooms().Find(r => r.m_prefab.Name == "hole_room03");
        Check(rr != null, "t1663 native hole_room03 exists", ref bad);
        if (rr != null) {
            // The area 1500 units up is cleared of every valid networked object except players
            // before the room goes in.
            var center = p.transform.position + new Vector3(60, 1500, 0);
            var area = new Bounds(center, new Vector3(100, 100, 100));
            foreach (var z in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)) {
                if (!z || !z.IsValid() || !area.Contains(z.transform.position) ||
                    z.GetComponent<Player>()) continue;
                ZNetScene.instance.Destroy(z.gameObject);
            }
            yield return W(.5f);
            var created = new GameObject("PT_TestDungeonReplay");
            // Kept inactive, so the DungeonGenerator added next does not run Awake.
            created.SetActive(false);
            created.transform.position = center; var gen = created.AddComponent<DungeonGenerator>();
            // Load is paired with the Release in the finally block.
            rr.m_prefab.Load();
            try {
                gen.m_themes = rr.m_prefab.Asset.GetComponent<Room>().m_theme;
                gen.m_useCustomInteriorTransform = true; gen.m_addBaseSeedToRandomSpawn = true;
                // A fixed seed makes the room placement repeatable between runs.
                gen.m_generatedSeed = 2846; gen.m_hasGeneratedSeed = true;
                var roomPos = center + new Vector3(7, 0, 9); var rot = Quaternion.Euler(0, 90, 0);
                // PlaceRoom is found by reflection with the exact parameter list and called with
                // no connection and full spawn mode.
                AccessTools.Method(typeof(DungeonGenerator), "PlaceRoom",
                    new[] { typeof(DungeonDB.RoomData), typeof(Vector3), typeof(Quaternion), typeof(RoomConnection), typeof(ZoneSystem.SpawnMode) })
                    .Invoke(gen, new object[] { rr, roomPos, rot, null, ZoneSystem.SpawnMode.Full });
                yield return W(.4f);
                // Piles are found by a case-insensitive gore prefix across the whole scene, and
                // their positions are kept for the exact-match check.
                var pilesAfterAwakening = UnityEngine.Object.FindObjectsByType<Destructible>(FindObjectsSortMode.None)
                    .Where(d => d.gameObject.name.StartsWith("gore", StringComparison.OrdinalIgnoreCase)).ToList();
                var positions = pilesAfterAwakening.Select(d => d.transform.position).ToList();
                Check(pilesAfterAwakening.Count > 0, "t1663 native room selected trash piles: " + pilesAfterAwakening.Count, ref bad);
                // One room record of hash, position and rotation, which each RestoreRooms call
                // receives.
                var one = new List<(int Hash, Vector3 Pos, Quaternion Rot)> { (rr.Hash, roomPos, rot) };
                // Simulate a revisit of an unchanged native room: placement must be skipped.
                Check(DungeonReawaken.RestoreRooms(one, area, gen) == 0, "t1663 awakening intact native room adds nothing", ref bad);
                // Simulate a genuinely awakened room whose native gore object is gone, then must restore exactly.
                foreach (var pile in pilesAfterAwakening) ZNetScene.instance.Destroy(pile.gameObject);
                yield return W(.3f);
                // The count must match the destroyed piles, and every original position needs a
                // new pile within 0.05 units.
                int restored = DungeonReawaken.RestoreRooms(one, area, gen);
                yield return W(.3f);
                var pilesAfter = UnityEngine.Object.FindObjectsByType<Destructible>(FindObjectsSortMode.None)
                    .Where(d => d.gameObject.name.StartsWith("gore", StringComparison.OrdinalIgnoreCase)).ToList();
                Check(restored == positions.Count && pilesAfter.Count == positions.Count && positions.All(q => pilesAfter.Any(d => Vector3.Distance(d.transform.position, q) < .05f)),
                    "t1663 restores exactly the original trash positions: " + restored, ref bad);
                Check(DungeonReawaken.RestoreRooms(one, area, gen) == 0, "t1663 second awakening creates no duplicates", ref bad);
                // A missing component or drop list makes the lifted comparison false, so such a
                // pile fails the check.
                Check(pilesAfter.All(d => d.GetComponent<DropOnDestroyed>()?.m_dropWhenDestroyed?.m_drops?.Count > 0),
                    "t1663 restored piles retain their native drop tables", ref bad);
            } finally {
                // Removes everything left in the area except players, then destroys the generator
                // object and releases the prefab.
                foreach (var z in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
                    if (z && area.Contains(z.transform.position) && z.IsValid() && !z.GetComponent<Player>()) ZNetScene.instance.Destroy(z.gameObject);
                UnityEngine.Object.Destroy(created); rr.m_prefab.Release();
            }
        }
        Line("  admindungeon1024: " + (bad == 0 ? "OK" : bad + " problem(s)"));
        Line("  errors: " + ErrStop());
    }

    /// <summary>
    /// Links a gate to portal A, re-inscribes it to portal B, then injects B's link as pending and
    /// restores A's old data to imitate a late snapshot; the gate must keep B.
    /// </summary>
    static System.Collections.IEnumerator TestLinkedGates(Player p) {
        ErrStart(); int bad = 0;
        Rows(new Mod(Stat.GoldlightGate, 1));
        var made = new List<GameObject>();
        // Spawns a prefab eight units ahead and x units to the right, and records it for cleanup.
        GameObject Make(string name, float x) {
            var go = ZNetScene.instance.SpawnObject(p.transform.position + Vector3.forward * 8 + Vector3.right * x,
                Quaternion.identity, ZNetScene.instance.GetPrefab(name));
            made.Add(go); return go;
        }
        try {
            var portalA = Make("portal_wood", 4);
            var portalB = Make("portal_wood", 8);
            var gateObject = Make("PT_GoldlightGate", -4);
            yield return W(1);
            var a = portalA.GetComponent<ZNetView>().GetZDO();
            var b = portalB.GetComponent<ZNetView>().GetZDO();
            var gate = gateObject.GetComponent<ZNetView>().GetZDO();
            a.Set(ZDOVars.s_tag, "pov-test-old"); b.Set(ZDOVars.s_tag, "pov-test-new");
            GoldlightGate.Inscribe(gate.m_uid, a.m_uid); yield return W(.4f);
            Check(GoldlightGate.LeadsBack(a), "t1747 initial return link activates promptly", ref bad);
            GoldlightGate.Inscribe(gate.m_uid, b.m_uid);
            // The private pending dictionary is keyed by gate id and a bool; the entry with false
            // is the one that must later clear.
            var pend = (Dictionary<(ZDOID, bool), GoldlightGate.Link>)AccessTools.Field(typeof(GoldlightGate), "pending").GetValue(null);
            pend[(gate.m_uid, false)] = new GoldlightGate.Link { Valid = true, Pos = b.GetPosition(),
                Rot = b.GetRotation(), Name = b.GetString(ZDOVars.s_tag) };
            GoldlightGate.Restore(gate, a.GetPosition(), a.GetRotation(), a.GetString(ZDOVars.s_tag));
            // nextPending is set five seconds past the current time for the first check and to
            // zero before the longer wait, so the pending entry is processed only in the second
            // phase.
            AccessTools.Field(typeof(GoldlightGate), "nextPending").SetValue(null, Time.time + 5f);
            GoldlightGate.CheckNow(); yield return W(.4f);
            Check(GoldlightGate.Same(GoldlightGate.LinkOf(gate).Pos, b.GetPosition()) && !GoldlightGate.LeadsBack(a) &&
                GoldlightGate.LeadsBack(b), "t1747 delayed old snapshot cannot restore previous destination or return link", ref bad);
            AccessTools.Field(typeof(GoldlightGate), "nextPending").SetValue(null, 0f);
            yield return W(2.2f);
            Check(!pend.ContainsKey((gate.m_uid, false)) && GoldlightGate.Same(GoldlightGate.LinkOf(gate).Pos, b.GetPosition()),
                "t1747 owner snapshot converges and pending link clears", ref bad);
            // Portal B must find its target after the relink.
            Check(portalB.GetComponent<TeleportWorld>().TargetFound(), "t1747 new destination is usable for return travel", ref bad);
            Line("  t1747 network delay simulated in live world; no second client used");
        } finally {
            foreach (var o in made) if (o) ZNetScene.instance.Destroy(o);
            // Runs after the spawned objects are destroyed, so the gate state is checked again
            // with the test rows cleared.
            Rows(); GoldlightGate.CheckNow();
        }
        Line("  admingate1024: " + (bad == 0 ? "OK" : bad + " problem(s)"));
        Line("  errors: " + ErrStop());
    }
}
}
