/*
 * Runs in-game checks as coroutines: each step moves the local player, drives props through
 * Interact, waits with W or Until, then records a verdict through Ac. The hall-map checks read the
 * breadcrumb map site and the lobby mending bench. HSuite walks the chamber levers, HallStuckStep
 * drives HallMapServer directly with a test run, and HallsVaultStep plays two staged rooms before
 * working the vault chests with keys. Steps that own a run reset acBad, bracket their work with
 * ErrStart and ErrStop, and clean up in finally blocks so a failed or stopped step still purges
 * its own objects. The last helpers format tombstone state and send routed commands to hmNetPeer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using PassiveTree.Encounters;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PassiveTree
{
    /// <summary>
    /// Runtime verification: `povselftest`.
    /// </summary>
    public static partial class SelfTest
    {
        // ============================================================
        // Hall maps: the crumbs, the repair site, and the mending boon
        // ============================================================

        private static System.Collections.IEnumerator HmCrumbsCheck(PassiveTree.Encounters.HallMaps.HallMapRun run,
            PassiveTree.Encounters.HallMaps.PlacedCell walked, PassiveTree.Encounters.HallMaps.PlacedCell secret)
        {
            // The wait comes first so the breadcrumb site and map pieces have time to build before
            // anything is read.
            yield return W(1.5f);
            var site = PassiveTree.Encounters.HallMaps.HallMapCrumbs.Site(Player.m_localPlayer.transform.position);
            var probe = CraftDungeonMap.Probe();
            // Counts the shapes the site already marks as known; with no site the count is zero
            // and the check fails.
            int became = site != null ? site.Shapes.Count(s => s.Known) : 0;
            int secretRooms = run.Plan.Cells.Count(c => c.Room?.Secret != null && !c.Detached);
            // walked is a single cell, so this is 0 or 1: it is one when the room the player
            // stands in is itself a secret room.
            int secretWalked = run.Plan.Cells.Count(c => c.Room?.Secret != null && !c.Detached && (object)c == (object)walked);
            // Worked case: with 3 secret rooms and the walked cell among them, probe.Item3 must be
            // 2, while the site must still mark all 3, since drawing from inside a walked cell
            // loses none.
            bool pass = site != null && probe.Item1 && probe.Item2 >= 2
                && probe.Item3 == secretRooms - secretWalked && probe.Item4 > 10
                && became == secretRooms; // we're in a walked cell, so no lazy-draw loss
            Ac(pass, string.Format("Breadcrumbs draws the halls: layer {0}, walked rooms {1}, known at once {2} (secret rooms {3}, site marks {4}), pieces {5}, exit {6}",
                probe.Item1, probe.Item2, probe.Item3, secretRooms, became, probe.Item4, site == null ? (Vector3?)null : site.Exit));
            yield return Shot("secret-crumbs", 0.4f);
        }

        /// <summary>
        /// Puts worn gear in the bag, stands the player facing the repair bench, presses it once
        /// and expects everything back to full durability, then takes the test gear away again.
        /// </summary>
        private static System.Collections.IEnumerator HmRepairCheck(PassiveTree.Encounters.HallMaps.HallMapRun run)
        {
            var me = Player.m_localPlayer;
            Inventory bag = me.GetInventory();
            var bench = HmProps(run, PassiveTree.Encounters.HallMaps.HmKind.Repair).FirstOrDefault();
            // It stands in the lobby, and it is a bench, not a table to craft at.
            Ac(bench != null && bench.GetComponentInChildren<CraftingStation>() == null && run.InLobby(bench.transform.position),
                "the mending bench stands in the lobby at " + (bench != null ? run.Local(bench.transform.position).ToString("0.0") : "-")
                + ", no crafting station in it");
            if (bench == null) yield break;

            // A worn weapon and armour; keep our own prefabs, the player's may differ.
            ItemDrop.ItemData wornWep = Give(me, "SwordIron");
            ItemDrop.ItemData wornArm = Give(me, "ArmorBronzeChest");
            wornWep.m_durability = 3;
            wornArm.m_durability = 1;
            // Plus one worn unique, when the catalog has one: it must come back through
            // the same button as the ordinary gear.
            ItemDrop.ItemData wornUq = null;
            // Takes the first catalog unique whose prefab uses durability; the null-conditional
            // chain turns a missing prefab or ItemDrop into false, so such ids are skipped and uq
            // stays null when none qualify.
            string uq = PassiveTree.Loot.LootCatalog.Uniques.Select(x => x.Id)
                .FirstOrDefault(id => ObjectDB.instance.GetItemPrefab(id)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_useDurability ?? false);
            if (uq != null)
            {
                wornUq = Give(me, uq);
                // If UniqueGear.Is does not recognise the given item, it is not worn down and
                // wornUq goes back to null, so the later check skips the unique part.
                if (wornUq != null && PassiveTree.Loot.UniqueGear.Is(wornUq)) wornUq.m_durability = 1f;
                else wornUq = null;
            }
            // Stands 2.2 units out along the bench's forward and slightly raised, so the body
            // lands clear of it.
            Move(me, bench.transform.position + bench.transform.forward * 2.2f + Vector3.up * 0.2f);
            // Zeroing y keeps the facing level, so the player looks straight at the bench rather
            // than up or down at its origin.
            Vector3 toward = bench.transform.position - me.transform.position; toward.y = 0;
            me.SetLookDir(toward.normalized);
            me.transform.rotation = Quaternion.LookRotation(toward.normalized);
            yield return W(1.0f);

            bench.Interact(me, false, false);
            yield return W(0.4f);
            // Durability is a float, so full means within 0.01 of the maximum; LastRepaired must
            // be at least 2 because the weapon and armour are both worn, and other worn gear the
            // player carries can only raise it.
            Ac(wornWep.m_durability >= wornWep.GetMaxDurability() - 0.01f
                && wornArm.m_durability >= wornArm.GetMaxDurability() - 0.01f
                && PassiveTree.Encounters.HallMaps.HallMapRepair.LastRepaired >= 2
                && (wornUq == null || (wornUq.m_durability >= wornUq.GetMaxDurability() - 0.01f && PassiveTree.Encounters.HallMaps.HallMapRepair.LastUniques >= 1)),
                string.Format("one press: {0} repaired to full, uniques among them {1} ({2})",
                    PassiveTree.Encounters.HallMaps.HallMapRepair.LastRepaired,
                    PassiveTree.Encounters.HallMaps.HallMapRepair.LastUniques,
                    wornUq != null ? wornUq.m_dropPrefab.name : "no unique to try"));
            yield return Shot("lobby-repair", 0.5f);

            // wornUq can be null here, so each entry is checked before removal.
            foreach (ItemDrop.ItemData gear in new[] { wornWep, wornArm, wornUq })
                if (gear != null) bag.RemoveItem(gear);
        }

        /// <summary>
        /// Opens a suite's chambers in up to three passes, returning at once for layouts that are
        /// not suites and for the Embers trial.
        /// </summary>
        private static System.Collections.IEnumerator HSuite(PassiveTree.Encounters.Halls.HallsRun run)
        {
            Layout l = run.RoomLayout;
            if (!PassiveTree.Encounters.Halls.HallsSuite.IsSuite(l)) yield break;
            if (run.CurrentTrial == PassiveTree.Encounters.Halls.Trial.Embers) yield break;
            for (int pass = 0; pass < 3; pass++)
            {
                var shut = run.ShutChambers();
                bool pulled = false;
                // Levers are pulled in Idx order; a lever whose gate is already open, or that sits
                // in a chamber still counted shut, is passed over.
                foreach (var lv in HProps(run, PassiveTree.Encounters.Halls.PropKind.Lever).OrderBy(x => x.Idx))
                {
                    if (run.GateOpen(lv.Ref)) continue;
                    // ChamberOf takes the lever's position relative to RoomAt, the room origin the
                    // layout is defined against.
                    int c = PassiveTree.Encounters.Halls.HallsSuite.ChamberOf(l, run.Local(lv.transform.position) - PassiveTree.Encounters.Halls.HallsRun.RoomAt);
                    if (shut.Contains(c)) continue;
                    Player p = Player.m_localPlayer;
                    Move(p, HFloor(lv.transform.position + lv.transform.forward * 1.2f) + Vector3.up * 0.4f);
                    yield return W(0.4f);
                    lv.Interact(p, false, false);
                    // Waits up to 3 seconds for the gate; a lever that never opens still counts as
                    // pulled, so another pass follows.
                    yield return Until(() => run.GateOpen(lv.Ref), 3f);
                    pulled = true;
                }
                // Visit each chamber so tripping its last plate also opens it, then count
                // again; once a pass opens nothing, what is shut is proven shut.
                var chambers = PassiveTree.Encounters.Halls.HallsSuite.Chambers(l);
                shut = run.ShutChambers();
                // Chambers are numbered from 1, so chamber c sits at chambers[c - 1].
                for (int c = 1; c <= chambers.Count; c++)
                {
                    if (shut.Contains(c)) continue;
                    Move(Player.m_localPlayer, HFloor(run.World(PassiveTree.Encounters.Halls.HallsRun.RoomAt, chambers[c - 1].Centre)) + Vector3.up * 0.4f);
                    yield return W(0.5f);
                }
                // A pass that pulled no lever ends the loop early; otherwise the third pass is the
                // last.
                if (!pulled) break;
            }
        }

        /// <summary>
        /// Checks that the server book keeps a map held by a live run open, and offers the map
        /// again once no run holds it.
        /// </summary>
        private static System.Collections.IEnumerator HallStuckStep(Player p)
        {
            // acBad is zeroed so the summary line at the end reports only this step's problems.
            ErrStart();
            acBad = 0;
            Line(string.Format("  currency drop multiplier of this profile: {0}", PassiveTree.Loot.LootSystem.CurrencyMultiplier));
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);
            HmPurgeMine(p);
            // The local player is read again so the id and later calls use the player present
            // after the move to the arena.
            p = Player.m_localPlayer;
            long pid = p.GetPlayerID();

            // One Open request is reused for both cases; only the running map registered under the
            // gate differs between them.
            var ask = new PassiveTree.Encounters.HallMaps.HallMapServer.Ask
                { Op = PassiveTree.Encounters.HallMaps.HallMapServer.Op.Open, Gate = "selftest-stuck", Pid = pid, Name = "selftest" };
            try
            {
                var map = HmDeepMap();
                var launch = HmLaunch(map, pid);
                Ac(launch.Item1, "a run launched: " + launch.Item2);
                PassiveTree.Encounters.HallMaps.HallMapServer.TestRunning("selftest-stuck", pid, map);
                PassiveTree.Encounters.HallMaps.HallMapServer.Handle(ask, null);
                var openA = PassiveTree.Encounters.HallMaps.HallMapServer.Peek("selftest-stuck", pid);
                // While the launched map is still held by its run, the book stays Running with map
                // state 2.
                Ac(openA.Phase == PassiveTree.Encounters.HallMaps.MapPhase.Running && openA.Map.State == 2,
                    string.Format("a run that holds its map stays open in the book: {0}", openA.Phase));

                // The Encode/Decode round trip makes a separate map object, and the new Id is one
                // that no launched run holds.
                var three = PassiveTree.Encounters.HallMaps.HallMap.Decode(map.Encode());
                three.Id = "selftest-gone";
                PassiveTree.Encounters.HallMaps.HallMapServer.TestRunning("selftest-stuck", pid, three);
                PassiveTree.Encounters.HallMaps.HallMapServer.Handle(ask, null);
                var after = PassiveTree.Encounters.HallMaps.HallMapServer.Peek("selftest-stuck", pid);
                // The book must now fall back to the Map phase with state 0, clear the run id and
                // keep the copied map's Id.
                Ac(after.Phase == PassiveTree.Encounters.HallMaps.MapPhase.Map && after.Map.State == 0
                    && after.RunId == "" && after.Map.Id == three.Id,
                    string.Format("no run holds the map: the book offers it again: {0}, state {1}", after.Phase, after.Map.State));
            }
            finally
            {
                // Runs even if a check throws, so the test gate's book entry and the step's own
                // objects never outlive the step.
                PassiveTree.Encounters.HallMaps.HallMapServer.Forget("selftest-stuck", pid);
                Player fin = Player.m_localPlayer;
                if (fin != null) HmPurgeMine(fin);
            }
            Line("  hallstuck: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
        }

        /// <summary>
        /// Plays a two-trial room and a boss room under HTests(true), checks that neither drops a
        /// vault key, then works the vault chests with keys and leaves the halls.
        /// </summary>
        private static System.Collections.IEnumerator HallsVaultStep(Player p)
        {
            ErrStart();
            acBad = 0;
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);
            HPurgeMine(p);
            // HTests(true) is matched by HTests(false) in the finally block, which also runs on
            // the early exit below.
            HTests(true);
            try
            {
                Ac(Enumerable.Range(0, 3).All(i => ObjectDB.instance.GetItemPrefab(PassiveTree.Encounters.Halls.HallsKeys.Ids[i]) != null),
                    "the three vault keys exist as items");

                var gate = HGate(p, 30);
                yield return W(1.0f);
                yield return HEnter(Player.m_localPlayer, gate, false);
                p = Player.m_localPlayer;
                var run = PassiveTree.Encounters.Halls.HallsRun.Mine;
                if (run == null) { Ac(false, "no run"); goto back; }
                long me = p.GetPlayerID();

                // Records the key total before the room, so the check compares against what the
                // bag held and not against zero.
                int keysHad = HallKeyCount(1) + HallKeyCount(2) + HallKeyCount(3);
                run.TestStage(HRoute(1, new[] { PassiveTree.Encounters.Halls.Trial.Watch, PassiveTree.Encounters.Halls.Trial.Seals }), 0, me, p.GetPlayerName());
                yield return HIntoRoom(run, 25f);
                yield return HSolve(Player.m_localPlayer, run, 120f);
                yield return W(2f);
                // Only key drops inside this run's bounds count, so keys lying elsewhere in the
                // world do not affect the result.
                int drops = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                    .Count(d => d != null && PassiveTree.Encounters.Halls.HallsKeys.IsKey(d.m_itemData) && run.Inside(d.transform.position));
                Ac(run.Phase == 2 && drops == 0 && HallKeyCount(1) + HallKeyCount(2) + HallKeyCount(3) == keysHad,
                    string.Format("a finished room gives no vault key (phase {0}, on the ground {1}, in the bag {2})",
                        run.Phase, drops, HallKeyCount(1) + HallKeyCount(2) + HallKeyCount(3) - keysHad));

                // GiveHallKey(3) runs before the boss floor; the check after that floor expects HallKeyCount(3) to
                // read exactly 1.
                GiveHallKey(3);

                run.TestStage(HRoute(1, new[] { PassiveTree.Encounters.Halls.Trial.Boss }), 0, me, Player.m_localPlayer.GetPlayerName());
                yield return HIntoRoom(run, 25f);
                yield return HSolve(Player.m_localPlayer, run, 120f);
                // Waits up to 10 seconds for all 20 vault chests to spawn before counting.
                yield return Until(() => HProps(run, PassiveTree.Encounters.Halls.PropKind.Vault).Count >= 20, 10f);
                var chests = HProps(run, PassiveTree.Encounters.Halls.PropKind.Vault);
                int gold = chests.Count(c => c.Ref == 1);
                int silver = chests.Count(c => c.Ref == 2);
                int bronze = chests.Count(c => c.Ref == 3);
                int themes = chests.Select(c => c.VaultTheme).Distinct().Count();
                // Expected split by Ref: 8 chests with Ref 1, 8 with Ref 2 and 4 with Ref 3,
                // across at least four distinct themes.
                Ac(chests.Count == 20 && gold == 8 && silver == 8 && bronze == 4 && themes >= 4,
                    string.Format("the vault: {0} chests, {1}/{2}/{3} bronze/silver/gold, {4} themes ({5})",
                        chests.Count, gold, silver, bronze, themes, string.Join(",", chests.Select(c => c.VaultTheme).Distinct())));

                int dropsAfter = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                    .Count(d => d != null && PassiveTree.Encounters.Halls.HallsKeys.IsKey(d.m_itemData) && run.Inside(d.transform.position));
                Ac(HallKeyCount(3) == 1 && dropsAfter == 0,
                    string.Format("the boss floor gave no vault key either (on the ground {0}); the key a player has is kept ({1})", dropsAfter, HallKeyCount(3)));

                var goldChest = chests.FirstOrDefault(c => c.Ref == 1);
                var silverChest = chests.FirstOrDefault(c => c.Ref == 2);
                if (goldChest != null && silverChest != null)
                {
                    Move(Player.m_localPlayer, goldChest.transform.position + goldChest.transform.forward * 2.5f + Vector3.up * 0.4f);
                    HLook(Player.m_localPlayer, goldChest.transform.position);
                    yield return W(0.6f);
                    yield return Shot("hallsvault-chests", 0.3f);
                    Line("  hover: " + goldChest.GetHoverText().Replace("\n", " | "));

                    // LastOpened is set to -1 first so any opening, which sets it to 0 or more,
                    // shows up; it stays below 0 when the chest refuses.
                    PassiveTree.Encounters.Halls.HallsVault.LastOpened = -1;
                    goldChest.Interact(Player.m_localPlayer, false, false);
                    yield return W(1.5f);
                    // This first press comes before GiveHallKey(1), so the chest must stay shut.
                    Ac(!PassiveTree.Encounters.Halls.HallsVault.Opened(run, goldChest.Node, goldChest.Idx, me) && PassiveTree.Encounters.Halls.HallsVault.LastOpened < 0,
                        "a bronze chest refuses without a bronze key");
                    GiveHallKey(1);

                    // The Ref 2 chest is tried with the same key; HallKeyCount(1) still reading 1 shows the
                    // key was not used up.
                    silverChest.Interact(Player.m_localPlayer, false, false);
                    yield return W(1.5f);
                    Ac(!PassiveTree.Encounters.Halls.HallsVault.Opened(run, silverChest.Node, silverChest.Idx, me) && HallKeyCount(1) == 1,
                        string.Format("a silver chest refuses the bronze key (bronze keys {0})", HallKeyCount(1)));
                    goldChest.Interact(Player.m_localPlayer, false, false);
                    // Waits up to 5 seconds for the opening, then half a second more before
                    // counting; LastOpened of at least 2 means two or more items came out.
                    yield return Until(() => PassiveTree.Encounters.Halls.HallsVault.LastOpened >= 0, 5f);
                    yield return W(0.5f);
                    Ac(PassiveTree.Encounters.Halls.HallsVault.Opened(run, goldChest.Node, goldChest.Idx, 0)
                        && HallKeyCount(1) == 0 && PassiveTree.Encounters.Halls.HallsVault.LastOpened >= 2,
                        string.Format("the bronze chest opens with the bronze key: key used ({0} left), {1} item(s) at the chest",
                            HallKeyCount(1), PassiveTree.Encounters.Halls.HallsVault.LastOpened));

                    // A chest opens once for the whole run: the same one answers no
                    // but keeps its key.
                    GiveHallKey(1);
                    // The sentinel is reset again so a refused second open leaves it below 0.
                    PassiveTree.Encounters.Halls.HallsVault.LastOpened = -1;
                    goldChest.Interact(Player.m_localPlayer, false, false);
                    yield return W(1.5f);
                    Ac(PassiveTree.Encounters.Halls.HallsVault.LastOpened < 0 && HallKeyCount(1) == 1,
                        "the same chest opens once for the whole run (the second key kept)");
                }

                // Leaving gives up none of the run's keys.
                int before = HallKeyCount(1) + HallKeyCount(2) + HallKeyCount(3);
                PassiveTree.Encounters.Halls.HallsUse.Leave(run, Player.m_localPlayer);
                // Leaving counts as done once the player is below height 3000 and no longer
                // teleporting, with a 60-second limit.
                yield return Until(() => Player.m_localPlayer.transform.position.y < 3000f && !Player.m_localPlayer.IsTeleporting(), 60f);
                yield return W(2f);
                // The before > 0 condition keeps the check from passing trivially on a bag with no
                // keys.
                Ac(HallKeyCount(1) + HallKeyCount(2) + HallKeyCount(3) == before && before > 0,
                    string.Format("out of the halls: the keys stay ({0} -> {1})", before, HallKeyCount(1) + HallKeyCount(2) + HallKeyCount(3)));
                // ToList copies the matches first, so removing items does not change the
                // collection being enumerated.
                foreach (ItemDrop.ItemData k in ((Humanoid)Player.m_localPlayer).GetInventory().GetAllItems()
                    .Where(d => PassiveTree.Encounters.Halls.HallsKeys.IsKey(d)).ToList())
                    ((Humanoid)Player.m_localPlayer).GetInventory().RemoveItem(k);
            }
            finally
            {
                HTests(false);
                HCleanup();
                Line("  hallsvault: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
            }
            // C# allows no yield inside finally, so the return to the arena happens here, and only
            // when the player is still above height 3000, such as after the early exit.
        back:
            Player tail = Player.m_localPlayer;
            if (tail != null && tail.transform.position.y > 3000f)
                yield return ToArena(tail);
        }

        // ----------------------------------------------------------------

        private static string HmNetGrave(Player p)
        {
            // Picks the first loaded tombstone whose ZDO owner equals this player's id, skipping
            // views that are missing or invalid.
            var tomb = UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None)
                .FirstOrDefault(g => { var zz = g.GetComponent<ZNetView>(); return zz != null && zz.IsValid() && zz.GetZDO().GetLong(ZDOVars.s_owner, 0L) == p.GetPlayerID(); });
            if (tomb == null) return "no-grave-instance";
            var rb = tomb.GetComponent<Rigidbody>();
            var r = PassiveTree.Encounters.HallMaps.HallMapRun.At(tomb.transform.position);
            // The result looks like "12.5|kinematic|lobby|owner": the height with one decimal in
            // invariant culture, whether the rigidbody is kinematic, whether the grave lies in a
            // hall-map lobby, and whether this peer owns its ZNetView.
            return string.Join("|", new[] { tomb.transform.position.y.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture),
                (rb != null && rb.isKinematic ? "kinematic" : "live"), (r != null && r.InLobby(tomb.transform.position) ? "lobby" : "out"),
                tomb.GetComponent<ZNetView>().IsOwner() ? "owner" : "notowner" });
        }

        private static void HmNetSend(string cmd)
        {
            // Registration runs before every send, so the first call works without separate setup.
            HmNetRegister();
            var pkg = new ZPackage();
            // The counter is raised before writing, so every command goes out with a fresh
            // sequence number ahead of its text.
            pkg.Write(++hmNetNext);
            pkg.Write(cmd);
            ZRoutedRpc.instance.InvokeRoutedRPC(hmNetPeer, "PT_QAHMCmd", new object[] { pkg });
            Line("    B <- " + cmd + " (sent)");
        }

        private static string HmGraves(long owner = 0)
        {
            // Lists tombstone ZDOs from ZdoRegistry: the default owner of 0 keeps them all, and
            // any other value keeps only that owner's; each entry gives the owner long, the
            // position and the ZDO's owner.
            return string.Join("; ", PassiveTree.Encounters.ZdoRegistry.Of("Player_tombstone", null)
                .Where(z => owner == 0 || z.GetLong(ZDOVars.s_owner, 0L) == owner)
                .Select(z => z.GetLong(ZDOVars.s_owner, 0L) + " at " + z.GetPosition().ToString("0.0") + " owner " + z.GetOwner()));
        }
    }
}
