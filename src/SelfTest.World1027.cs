/*
 * Runs a sequence of live-world checks as one coroutine. Each section clears the player, sets the
 * skill rows it needs, places or equips what it tests, and yields for a while so the game can
 * process before results are read. Pass and fail results go into the shared st object, which is
 * passed by ref, and st.bad is reported at the end. A try/finally destroys everything in st.made
 * and resets rows, the player and gate links, so the world is cleaned up even when a step throws
 * or the coroutine is stopped early. ErrStart and ErrStop bracket the run so the error log covers
 * exactly this step.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>
    /// Every yield hands control back to Unity, so spawned pieces, ZDO writes and inventory changes
    /// can settle before they are measured. Because this is an iterator, the finally block also
    /// runs if the enumerator is disposed before it finishes.
    /// </summary>
    private static IEnumerator World1027Step(Player p)
    {
        // t1887 — Runic Chest: quick stack moves the bag's runes into the closed chest.
        ErrStart();
        var st = new Rw();
        st.p = p;
        st.bad = 0;
        st.made = [];
        // The forward vector is taken once, before anything moves. Every section reuses it for
        // placement offsets and as the hit direction.
        var fwd = Fw(st.p);
        var inv = ((Humanoid)st.p).GetInventory();
        try
        {
            Clear(st.p);
            Rows([new(Stat.TidyPack, 1f)]);
            // The quick-stack case needs a closed chest; the check at the end of this section
            // fails if the chest ends up as the open container.
            if (InventoryGui.instance != null) InventoryGui.instance.Hide();
            var chest = Spawn("PT_RuneVault", st.p.transform.position + fwd * 2f, ref st);
            yield return W(0.8f);
            var cont = chest ? chest.GetComponent<Container>() : null;
            // A chest without a Container is logged as one failure, and the rest of the rune
            // section is skipped.
            if (cont == null) At(false, "t1887 runic chest spawned", ref st);
            else
            {
                const string rune = "PT_RuneOfSpark";
                // Seven runes go into bag row y = 2 and two go into hotbar row y = 0. The sums
                // below split items by whether gridPos.y is 0, so only the seven should move.
                var onBody = Template(rune);
                onBody.m_stack = 7;
                onBody.m_gridPos = new Vector2i(2, 2);
                inv.m_inventory.Add(onBody);
                var hotbar = Template(rune);
                hotbar.m_stack = 2;
                hotbar.m_gridPos = new Vector2i(0, 0);
                inv.m_inventory.Add(hotbar);
                // Stone is a control item: it should stay in the bag, which shows that quick stack
                // respects the chest's filter.
                var stone = Template("Stone");
                stone.m_stack = 5;
                stone.m_gridPos = new Vector2i(3, 2);
                inv.m_inventory.Add(stone);
                // The items were added straight into the list, bypassing the normal add path, so
                // the inventory is told about the change here.
                inv.Changed(false, false);
                yield return W(ArenaBumpsMax);
                // The chest's count is read before the quick stack, so the check uses the
                // difference. For example, 3 before and 10 after is exactly +7 and passes.
                var before = RuneChest.Count(cont, rune);
                var layoutOpen = InventoryGui.IsVisible() && InventoryGui.instance.m_currentContainer == cont;
                // QuickStack.Run is static, so it is invoked by reflection with a null target and
                // the player as its only argument.
                AccessTools.Method(typeof(QuickStack), "Run").Invoke(null, [st.p]);
                yield return W(1.5f);
                var shelved = RuneChest.Count(cont, rune);
                var workBag = inv.GetAllItems().Where(i => i.m_dropPrefab && i.m_dropPrefab.name == rune && i.m_gridPos.y != 0).Sum(i => i.m_stack);
                var workHotbar = inv.GetAllItems().Where(i => i.m_dropPrefab && i.m_dropPrefab.name == rune && i.m_gridPos.y == 0).Sum(i => i.m_stack);
                At(
                    !layoutOpen && shelved - before == 7 && workBag == 0,
                    $"t1887 closed chest (open {layoutOpen}): ledger {before} -> {shelved} (expected +7), bag runes left {workBag} (expected 0)", ref st);
                At(workHotbar == 2, $"t1887 hotbar runes stay: {workHotbar} (expected 2)", ref st);
                // The runes should be held by RuneChest.Count and the ZDO ledger string, not in
                // the container's grid. A non-empty grid means the items landed in the wrong
                // place.
                At(cont.GetInventory().NrOfItems() == 0, $"t1887 working slot stays empty: {cont.GetInventory().NrOfItems()} item(s)", ref st);
                At(inv.CountItems(stone.m_shared.m_name, -1, true) == 5, $"t1887 stone (not in the chest's filter) stays in the bag: {inv.CountItems(stone.m_shared.m_name, -1, true)}", ref st);
                At(cont.m_nview.GetZDO().GetString("pt.runevault.v1", "").Contains(rune), "t1887 ledger written to the chest ZDO", ref st);
                // This is for information only. The localized name is looked up only when the
                // selected language is Russian; otherwise the line just reports which language is
                // active.
                var chestName = Localization.instance != null && Localization.instance.GetSelectedLanguage() == "Russian"
                    ? L.Id("piece.runevault.name", "Runic Chest")
                    : "(language " + Localization.instance?.GetSelectedLanguage() + ")";
                Line("  info t1887 chest name: " + chestName);
            }
            // t1872 — Cultivator: the arrow key in build mode, the row count up to 15.
            Clear(st.p);
            Rows([new(Stat.MassPlant, 1f)]);
            var stick = Give(st.p, "Cultivator");
            yield return Wield(st.p, stick, 4f);
            yield return W(0.4f);
            // With the cultivator wielded, the player should be in place mode, and the arrow key
            // should be off there.
            var inPlace = st.p.InPlaceMode();
            At(inPlace && !PassiveTree.Gear.Module.ArrowKeyLive(st.p),
                $"t1872 cultivator in hand: place mode {inPlace}, arrow key live {PassiveTree.Gear.Module.ArrowKeyLive(st.p)} (expected False)", ref st);
            Line("  info t1872 arrow key " + PassiveTree.Gear.Module.ArrowKey?.Value + ", gear module on " + PassiveTree.Gear.Module.On + ", arrow cells " + PassiveTree.Gear.State.ArrowCount(st.p));
            // Both sizes are saved before resizing. The expected result wraps around: a length of
            // 4 becomes 5, while 15 wraps to 1. The width must stay unchanged.
            var oldLen = Plugin.MassPlantLength.Value;
            var oldWidth = Plugin.MassPlantWidth.Value;
            MassPlant.Resize(true);
            var expect = oldLen < 15 ? oldLen + 1 : 1;
            At(Plugin.MassPlantLength.Value == expect && Plugin.MassPlantWidth.Value == oldWidth,
                $"t1872 rows resize: {oldLen} -> {Plugin.MassPlantLength.Value}, columns kept {oldWidth} -> {Plugin.MassPlantWidth.Value}", ref st);
            // Only the length is restored, because the check requires the width to be unchanged.
            Plugin.MassPlantLength.Value = oldLen;
            ((Humanoid)st.p).UnequipAllItems();
            yield return W(0.4f);
            At(!st.p.InPlaceMode() && PassiveTree.Gear.Module.ArrowKeyLive(st.p),
                $"t1872 out of build mode the arrow key works: live {PassiveTree.Gear.Module.ArrowKeyLive(st.p)}", ref st);
            // t1899 — Clean Felling: felling trees, stumps and their logs.
            Clear(st.p);
            Rows([new(Stat.CleanFelling, 1f)]);
            yield return W(ArenaBumpsMax);
            // The two trees are placed 8 units ahead and 3 units to either side, so their felling
            // areas fall within the same 14-unit search.
            var saps = new[] { "Beech1", "Pinetree_01" };
            for (var s = 0; s < saps.Length; s++)
            {
                var sap = saps[s];
                var sapPrefab = ZNetScene.instance.GetPrefab(sap);
                var sTree = sapPrefab ? sapPrefab.GetComponent<TreeBase>() : null;
                // A missing tree prefab is logged and skipped, not counted as a failure.
                if (sTree == null) { Line("  ! tree unavailable: " + sap); continue; }
                var at = st.p.transform.position + fwd * 8f + st.p.transform.right * (sap == "Beech1" ? -3f : 3f);
                // The tree is dropped to the ground height when one is found; otherwise it keeps
                // the player's height.
                if (ZoneSystem.instance.GetGroundHeight(at, out var groundY)) at.y = groundY;
                var tree = UnityEngine.Object.Instantiate(sapPrefab, at, Quaternion.identity);
                yield return W(0.5f);
                // A tool tier of 100 and a million chop damage make any tree fall from this single
                // hit.
                var hit = new HitData { m_point = at, m_dir = fwd, m_toolTier = 100 };
                hit.m_damage.m_chop = 1000000f;
                hit.SetAttacker(st.p);
                tree.GetComponent<TreeBase>().Damage(hit);
                yield return W(3f);
                // Stumps are Destructibles carrying StumpMark within 14 units on the XZ plane. The
                // check tree == null relies on Unity's overloaded equality, which is true once the
                // object has been destroyed.
                var stumps = UnityEngine.Object.FindObjectsByType<Destructible>(FindObjectsSortMode.None).Where(d => (bool)AccessTools.Method(typeof(CraftWoodcutter), "IsStump").Invoke(null, [d.gameObject]) && Utils.DistanceXZ(d.transform.position, at) < 14f).ToArray();
                At(tree == null && stumps.Length == 0, $"t1899 felled {sap}: tree gone {tree == null}, stumps left {stumps.Length} (expected 0)", ref st);
                // Cleanup runs whatever the result, so leftover stumps and logs from the first
                // tree cannot affect the second tree's count or later sections.
                if (tree != null) ZNetScene.instance.Destroy(tree);
                foreach (var stump in stumps) ZNetScene.instance.Destroy(stump.gameObject);
                var logs = UnityEngine.Object.FindObjectsByType<TreeLog>(FindObjectsSortMode.None);
                for (var g = 0; g < logs.Length; g++)
                {
                    var log = logs[g];
                    if (log != null && Utils.DistanceXZ(log.transform.position, at) < 14f) ZNetScene.instance.Destroy(log.gameObject);
                }
            }
            // A stump spawned while a tree is being felled is split once it can take the hit.
            var stumpPrefab = ZNetScene.instance.GetPrefab("Beech1")?.GetComponent<TreeBase>()?.m_stubPrefab;
            if (stumpPrefab == null) Line("  ! no Beech1 stump prefab");
            else
            {
                var spot = st.p.transform.position + fwd * 6f;
                if (ZoneSystem.instance.GetGroundHeight(spot, out var y2)) spot.y = y2;
                // CraftWoodcutter's private static felling list gets an entry with this spot and a
                // time 8 seconds ahead. The stump spawned next then appears while a felling is in
                // progress there.
                var felling = (List<(Vector3, float)>)AccessTools.Field(typeof(CraftWoodcutter), "felling").GetValue(null);
                felling.Add((spot, Time.time + 8f));
                var stump = UnityEngine.Object.Instantiate(stumpPrefab, spot, Quaternion.identity);
                var des = stump.GetComponent<Destructible>();
                // The first-frame flag and the size of the stumps queue are logged only. They are
                // not checked.
                var firstFrame = AccessTools.FieldRefAccess<Destructible, bool>("m_firstFrame")(des);
                var stumps = AccessTools.Field(typeof(CraftWoodcutter), "stumps").GetValue(null) as System.Collections.ICollection;
                Line($"  info t1899 fresh stump: first frame {firstFrame}, queued {stumps?.Count}");
                yield return W(2f);
                At(stump == null, $"t1899 stump made in its first frame is split once it can take the hit: gone {stump == null}", ref st);
                if (stump != null) ZNetScene.instance.Destroy(stump);
            }
            // t1874 — Goldlight Gate: mobile gates, directional inscription, a mobile one packed in a crate.
            Clear(st.p);
            Rows([new(Stat.GoldlightGate, 1f), new(Stat.PortalRemoveAnywhere, 1f)]);
            // The two gates stand 10 units ahead and 10 units apart, 5 units to either side.
            var gateA = Spawn("PT_GoldlightGate", st.p.transform.position + fwd * 10f + st.p.transform.right * -5f, ref st);
            var gateB = Spawn("PT_GoldlightGate", st.p.transform.position + fwd * 10f + st.p.transform.right * 5f, ref st);
            yield return W(1f);
            // If either gate failed to spawn, a single failure is recorded and the whole gate
            // section is skipped.
            if (gateA == null || gateB == null) At(false, "t1874 gates spawned", ref st);
            else
            {
                var zdoA = gateA.GetComponent<ZNetView>().GetZDO();
                var zdoB = gateB.GetComponent<ZNetView>().GetZDO();
                // The link is inscribed by ZDO uid. Each side's LinkOf position is then compared
                // with the other gate's position using Same.
                GoldlightGate.Inscribe(zdoA.m_uid, zdoB.m_uid);
                yield return W(0.5f);
                At(
                    GoldlightGate.Same(GoldlightGate.LinkOf(zdoA).Pos, zdoB.GetPosition()) &&
                    GoldlightGate.Same(GoldlightGate.LinkOf(zdoB).Pos, zdoA.GetPosition()),
                    "t1874 home <-> mobile inscribed both ways", ref st);
                // The old position is logged at the end, next to the new one, to show that the
                // link moved along with the crate.
                var oldPos = zdoB.GetPosition();
                // Packing has to return true and also leave a crate item in the player's
                // inventory, found by ShipCrate.Prefab's name.
                var packed = ShipCrate.PackPortalForTest(st.p, gateB.GetComponent<Piece>());
                yield return W(0.6f);
                var crateItem = inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name.StartsWith("PT_PackedPortal_"));
                At(packed && crateItem != null, $"t1874 mobile gate packed with its link: packed {packed}, crate {crateItem != null}", ref st);
                // A forced check while gate B sits in the crate should invalidate A's link.
                GoldlightGate.CheckNow();
                yield return W(0.6f);
                At(!GoldlightGate.LinkOf(zdoA).Valid, "t1874 home lost its link while the mobile gate is in the crate", ref st);
                // The replacement gate stands at a different spot, so a restored link has to point
                // at a new position rather than the old one.
                var placedB = Spawn("PT_GoldlightGate", st.p.transform.position + fwd * 14f + st.p.transform.right * 9f, ref st);
                yield return W(0.6f);
                var zdoC = placedB.GetComponent<ZNetView>().GetZDO();
                // Without a crate item, unpacking is skipped, and the next check fails.
                if (crateItem != null)
                {
                    AccessTools.Method(typeof(ShipCrate), "Unpack").Invoke(null, [placedB.GetComponent<Piece>(), crateItem]);
                }
                At(GoldlightGate.Same(GoldlightGate.LinkOf(zdoC).Pos, zdoA.GetPosition()), "t1874 placed gate brought its link to home back from the crate", ref st);
                // A is re-inscribed to the moved gate, and both directions are checked right away,
                // before any server check runs.
                GoldlightGate.Inscribe(zdoA.m_uid, zdoC.m_uid);
                var a1 = GoldlightGate.LinkOf(zdoA);
                var b1 = GoldlightGate.LinkOf(zdoC);
                At(
                    a1.Valid && GoldlightGate.Same(a1.Pos, zdoC.GetPosition()) && b1.Valid && GoldlightGate.Same(b1.Pos, zdoA.GetPosition()),
                    $"t1874 home -> moved gate inscription sticks: home link {a1.Valid} at {a1.Pos} (moved gate at {zdoC.GetPosition()}), moved gate -> home {b1.Valid}", ref st);
                yield return W(0.6f);
                // The moved gate counts as standing only if it still exists and its ZNetView is
                // valid after the wait.
                var movedAlive = placedB != null && placedB.GetComponent<ZNetView>() is { } nv3 && nv3.IsValid();
                At(movedAlive && GoldlightGate.LinkOf(zdoA).Valid && GoldlightGate.Same(GoldlightGate.LinkOf(zdoA).Pos, zdoC.GetPosition()), $"t1874 link still there after the server check (moved gate standing {movedAlive})", ref st);
                zdoA.Set("pt_gold_has", false);                          // Force the reverse pass to do the work.
                GoldlightGate.CheckNow();
                yield return W(0.8f);
                At(placedB != null && GoldlightGate.LinkOf(zdoA).Valid && GoldlightGate.Same(GoldlightGate.LinkOf(zdoA).Pos, zdoC.GetPosition()), "t1874 home without a link is relinked to the gate that points at it", ref st);
                Line($"  info t1874 old mobile position {oldPos}, new {zdoC.GetPosition()}");
                // The crate is removed if it is still held, so it does not stay in the inventory.
                if (crateItem != null && inv.ContainsItem(crateItem)) inv.RemoveItem(crateItem);
            }
            // t1892 — the bosses have no dream cinematic.
            var mother = MistMother.Prefab()?.GetComponent<Character>();
            var queen = ZNetScene.instance.GetPrefab("SeekerQueen")?.GetComponent<Character>();
            At(mother != null && string.IsNullOrEmpty(mother.m_dreamCinematic),
                $"t1892 Mist Mother dream cinematic «{mother?.m_dreamCinematic}» (expected empty); vanilla Queen «{queen?.m_dreamCinematic}»; defeat key {mother?.m_defeatSetGlobalKey}", ref st);
            foreach (var def in MonolithBoss.All)
            {
                var m = MonolithBoss.Prefab(def)?.GetComponent<Character>();
                At(m != null && string.IsNullOrEmpty(m.m_dreamCinematic), $"t1892 {def.Name} dream cinematic «{m?.m_dreamCinematic}» (expected empty)", ref st);
            }
        }
        finally
        {
            // The null test skips objects already destroyed during the sections, such as a gate
            // that was packed.
            foreach (var made in st.made)
            {
                if (made != null) ZNetScene.instance.Destroy(made);
            }
            // An empty row list removes the skills set by the sections.
            Rows([]);
            Clear(st.p);
            // A gate check runs after the test gates are destroyed, so the links are re-evaluated
            // without them.
            GoldlightGate.CheckNow();
        }
        // st.bad starts at zero and is reported here as the number of problems, or OK when none
        // were found.
        Line("  t1027world: " + (st.bad != 0 ? st.bad + " problem(s)" : "OK"));
        Line("  errors: " + ErrStop());
    }

    /// <summary>The run's state: the player, the failures so far and every object spawned.</summary>
    private struct Rw { public int bad; public Player p; public List<GameObject> made; }

    /// <summary>Places a prefab at a point and records it in st.made; null when no such prefab.</summary>
    private static GameObject Spawn(string id, Vector3 at, ref Rw st)
    {
        var prefab = ZNetScene.instance.GetPrefab(id);
        if (prefab == null) return null;
        var go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
        st.made.Add(go);
        return go;
    }

    /// <summary>One check: a failure counts in st.bad and is marked in the log line.</summary>
    private static void At(bool ok, string s, ref Rw st)
    {
        if (!ok) st.bad++;
        Line("  " + s + (ok ? "" : "  ! FAIL"));
    }
}
