using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Encounters.Halls;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Pulls every lever of a suite room whose chamber is still shut, then walks through each open chamber.
        private static IEnumerator HSuite(HallsRun run)
        {
            var l = run.RoomLayout;
            // Suite rooms only; the embers trial is left alone, so its gates are never pulled
            // here.
            if (!HallsSuite.IsSuite(l) || run.CurrentTrial == Trial.Embers) yield break;
            // At most three passes: a lever pulled in one pass may open a chamber whose own levers
            // become reachable only on the next.
            for (int pass = 0; pass < 3; pass++)
            {
                // The shut set is taken before pulling, so levers inside chambers that are still
                // closed are skipped this pass.
                var shut = run.ShutChambers();
                bool pulled = false;
                foreach (var lv in HProps(run, PropKind.Lever).OrderBy(x => x.Idx))
                {
                    if (run.GateOpen(lv.Ref)) continue;
                    // Chamber lookup is by room-local position, the lever's local point minus the
                    // room origin.
                    if (shut.Contains(HallsSuite.ChamberOf(l, run.Local(lv.transform.position) - HallsRun.RoomAt))) continue;
                    Player p = Player.m_localPlayer;
                    // The player is set in front of the lever, on the floor and a little above it,
                    // so the interact reaches it.
                    Move(p, HFloor(lv.transform.position + lv.transform.forward * ArenaFlat) + Vector3.up * 0.4f);
                    yield return W(0.4f);
                    lv.Interact(p, false, false);
                    // Waits up to 3 s for the gate; a gate that stays shut does not stop the loop,
                    // it only costs time.
                    yield return Until(() => run.GateOpen(lv.Ref), 3f);
                    pulled = true;
                }
                var chambers = HallsSuite.Chambers(l);
                // The shut set is read again because the pulls above may have opened chambers.
                shut = run.ShutChambers();
                // Chambers are numbered from 1, so chamber c sits at index c - 1 of the list.
                for (int c = 1; c <= chambers.Count; c++)
                {
                    if (shut.Contains(c)) continue;
                    Move(Player.m_localPlayer, HFloor(run.World(HallsRun.RoomAt, chambers[c - 1].Centre)) + Vector3.up * 0.4f);
                    yield return W(0.5f);
                }
                // A pass with no pull means nothing more can open, so further passes would only
                // repeat the walk.
                if (!pulled) break;
            }
        }

        internal static IEnumerator HallStuckStep(Player p)
        {
            ErrStart();
            // The check counter is reset so the summary line reports only this step's problems.
            acBad = 0;
            Line("  currency drop multiplier of this profile: " + Loot.LootSystem.CurrencyMultiplier);
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);
            HmPurgeMine(p);
            // The player is read again after the arena move, since the earlier reference may no
            // longer be the local player.
            p = Player.m_localPlayer;
            long me = p.GetPlayerID();

            // One open request is reused for both cases below; only the running map recorded for
            // the gate changes between them.
            var ask = new HallMapServer.Ask
            {
                Gate = "selftest-stuck", Pid = me, Name = "selftest",
                Op = HallMapServer.Op.Open
            };
            try
            {
                var map = HmDeepMap();
                var (ok, why, _) = HmLaunch(map, me);
                Ac(ok, "a run launched: " + why);

                // Records the launched map as the one running for this gate and player before the
                // open request is handled.
                HallMapServer.TestRunning("selftest-stuck", me, map);
                HallMapServer.Handle(ask, null);
                var s = HallMapServer.Peek("selftest-stuck", me);
                // State 2 is what this test expects of a map still held by a live run.
                Ac(s.Phase == MapPhase.Running && s.Map.State == 2,
                    "a run that holds its map stays open in the book: " + s.Phase);

                // A decoded copy under another id has no run holding it.
                var gone = HallMap.Decode(map.Encode());
                // A new id breaks the link to the launched run, so the server should find no run
                // holding this map.
                gone.Id = "selftest-gone";
                HallMapServer.TestRunning("selftest-stuck", me, gone);
                HallMapServer.Handle(ask, null);
                var t = HallMapServer.Peek("selftest-stuck", me);
                // Expects the book to fall back to offering the map: state 0, an empty run id, and
                // the decoded copy's id.
                Ac(t.Phase == MapPhase.Map && t.Map.State == 0
                   && t.RunId == "" && t.Map.Id == gone.Id,
                    "no run holds the map: the book offers it again: " + t.Phase + ", state " + t.Map.State);
            }
            finally
            {
                // The finally block runs whether the checks pass or throw, so the gate's book and
                // the player's maps are always dropped.
                HallMapServer.Forget("selftest-stuck", me);
                Player pl = Player.m_localPlayer;
                if (pl != null) HmPurgeMine(pl);
            }
            Line("  hallstuck: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
        }

        private static IEnumerator HallsVaultStep(Player p)
        {
            ErrStart();
            acBad = 0;
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);
            HPurgeMine(p);
            HTests(true);
            try
            {
                // Key ids 0 to 2 must all resolve to item prefabs; the later steps give and count
                // these items.
                Ac(Enumerable.Range(0, 3).All(i => ObjectDB.instance.GetItemPrefab(HallsKeys.Ids[i]) != null),
                    "the three vault keys exist as items");
                HallsGate gate = HGate(p, 30);
                yield return W(1f);
                yield return HEnter(Player.m_localPlayer, gate, false);
                p = Player.m_localPlayer;
                HallsRun run = HallsRun.Mine;
                // Without a run, the remaining checks would dereference null, so the step ends
                // here; the finally block still cleans up.
                if (run == null)
                {
                    Ac(false, "no run");
                    yield break;
                }
                long me = p.GetPlayerID();
                // Counts key items lying inside this run only, so drops elsewhere in the world are
                // not counted.
                Func<int> keysOnGround = () => UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                    .Count(d => d != null && HallsKeys.IsKey(d.m_itemData) && run.Inside(d.transform.position));

                // The keys held beforehand are the baseline, so only keys gained in the room are
                // compared.
                int had = VaultKeys(1) + VaultKeys(2) + VaultKeys(3);
                run.TestStage(HRoute(1, new[] { Trial.Watch, Trial.Seals }), 0, me, p.GetPlayerName());
                yield return HIntoRoom(run, 25f);
                yield return HSolve(Player.m_localPlayer, run, 120f);
                yield return W(2f);
                int dropped = keysOnGround();
                int gained = VaultKeys(1) + VaultKeys(2) + VaultKeys(3) - had;
                Ac(run.Phase == 2 && dropped == 0 && gained == 0,
                    "a finished room gives no vault key (phase " + run.Phase + ", on the ground " + dropped + ", in the bag " + gained + ")");

                // A gold key is handed over before the boss floor, to check below that the floor
                // leaves a held key in place.
                GiveVaultKey(3);
                run.TestStage(HRoute(1, new[] { Trial.Boss }), 0, me, Player.m_localPlayer.GetPlayerName());
                yield return HIntoRoom(run, 25f);
                yield return HSolve(Player.m_localPlayer, run, 120f);
                // Waits up to 10 s for all 20 vault chests to appear before counting them.
                yield return Until(() => HProps(run, PropKind.Vault).Count >= 20, 10f);
                var chests = HProps(run, PropKind.Vault);
                int bronze = chests.Count(c => c.Ref == 1);
                int silver = chests.Count(c => c.Ref == 2);
                int gold = chests.Count(c => c.Ref == 3);
                var themes = chests.Select(c => c.VaultTheme).Distinct().ToList();
                // Expects 20 chests split 8 bronze, 8 silver and 4 gold (Ref 1, 2, 3), with at
                // least four distinct themes.
                Ac(chests.Count == 20 && bronze == 8 && silver == 8 && gold == 4 && themes.Count >= 4,
                    "the vault: " + chests.Count + " chests, " + bronze + "/" + silver + "/" + gold + " bronze/silver/gold, "
                    + themes.Count + " themes (" + string.Join(",", themes) + ")");
                int left = keysOnGround();
                Ac(VaultKeys(3) == 1 && left == 0,
                    "the boss floor gave no vault key either (on the ground " + left + "); the key a player has is kept (" + VaultKeys(3) + ")");

                HallsProp c1 = chests.FirstOrDefault(c => c.Ref == 1);
                HallsProp c2 = chests.FirstOrDefault(c => c.Ref == 2);
                if (c1 != null && c2 != null)
                {
                    Move(Player.m_localPlayer, c1.transform.position + c1.transform.forward * 2.5f + Vector3.up * 0.4f);
                    HLook(Player.m_localPlayer, c1.transform.position);
                    yield return W(0.6f);
                    yield return Shot("hallsvault-chests", 0.3f);
                    Line("  hover: " + c1.GetHoverText().Replace("\n", " | "));

                    // LastOpened is set to -1 so that any real open can be seen; it stays negative
                    // if the chest refuses.
                    HallsVault.LastOpened = -1;
                    c1.Interact(Player.m_localPlayer, false, false);
                    yield return W(1.5f);
                    // Checked against this player's id; the later open check passes 0L instead.
                    Ac(!HallsVault.Opened(run, c1.Node, c1.Idx, me) && HallsVault.LastOpened < 0,
                        "a bronze chest refuses without a bronze key");

                    // One bronze key is given and then offered to a silver chest; it must stay in
                    // the bag.
                    GiveVaultKey(1);
                    c2.Interact(Player.m_localPlayer, false, false);
                    yield return W(1.5f);
                    Ac(!HallsVault.Opened(run, c2.Node, c2.Idx, me) && VaultKeys(1) == 1,
                        "a silver chest refuses the bronze key (bronze keys " + VaultKeys(1) + ")");

                    c1.Interact(Player.m_localPlayer, false, false);
                    // Waits until the open reports an item count, then allows half a second for
                    // the drop to settle.
                    yield return Until(() => HallsVault.LastOpened >= 0, 5f);
                    yield return W(0.5f);
                    // A bronze open must use up the one key and leave at least two items at the
                    // chest.
                    Ac(HallsVault.Opened(run, c1.Node, c1.Idx, 0L) && VaultKeys(1) == 0 && HallsVault.LastOpened >= 2,
                        "the bronze chest opens with the bronze key: key used (" + VaultKeys(1) + " left), "
                        + HallsVault.LastOpened + " item(s) at the chest");

                    GiveVaultKey(1);
                    // Reset again, so that a second open of the same chest would show up here.
                    HallsVault.LastOpened = -1;
                    c1.Interact(Player.m_localPlayer, false, false);
                    yield return W(1.5f);
                    // The chest stays opened for the whole run, so the new key is not taken.
                    Ac(HallsVault.LastOpened < 0 && VaultKeys(1) == 1,
                        "the same chest opens once for the whole run (the second key kept)");
                }

                // Leaving is expected to keep every vault key: the count before must equal the
                // count after, and must not be zero.
                int before = VaultKeys(1) + VaultKeys(2) + VaultKeys(3);
                HallsUse.Leave(run, Player.m_localPlayer);
                // Leaving counts as done once the player is below 3000 m height and no longer
                // teleporting.
                yield return Until(() => Player.m_localPlayer.transform.position.y < 3000f && !Player.m_localPlayer.IsTeleporting(), 60f);
                yield return W(2f);
                int after = VaultKeys(1) + VaultKeys(2) + VaultKeys(3);
                Ac(after == before && before > 0,
                    "out of the halls: the keys stay (" + before + " -> " + after + ")");
                var inv = Player.m_localPlayer.GetInventory();
                // The list is copied first because items are removed from the inventory while
                // iterating.
                foreach (var item in inv.GetAllItems().Where(i => HallsKeys.IsKey(i)).ToList())
                    inv.RemoveItem(item);
            }
            finally
            {
                HTests(false);
                HCleanup();
                Line("  hallsvault: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
            }
            // If the step ended early while still up in the halls, the player is taken back to the
            // arena.
            Player last = Player.m_localPlayer;
            if (last != null && last.transform.position.y > 3000f)
                yield return ToArena(last);
        }

        // The local player's grave: height, body, where it stands and who owns it, joined by '|'.
        private static string HmNetGrave(Player p)
        {
            TombStone grave = UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).FirstOrDefault(g =>
            {
                var nv = g.GetComponent<ZNetView>();
                // The owner is the player id stored on the grave's data, not the network owner
                // that the last field reports.
                return nv != null && nv.IsValid() && nv.GetZDO().GetLong(ZDOVars.s_owner, 0L) == p.GetPlayerID();
            });
            if (grave == null) return "no-grave-instance";
            var body = grave.GetComponent<Rigidbody>();
            var run = HallMapRun.At(grave.transform.position);
            return string.Join("|", new[]
            {
                grave.transform.position.y.ToString("0.0", CultureInfo.InvariantCulture),
                body != null && body.isKinematic ? "kinematic" : "live",
                run != null && run.InLobby(grave.transform.position) ? "lobby" : "out",
                grave.GetComponent<ZNetView>().IsOwner() ? "owner" : "notowner"
            });
        }

        private static void HmNetSend(string cmd)
        {
            HmNetRegister();
            var pkg = new ZPackage();
            // Each command carries a rising sequence number ahead of its text.
            pkg.Write(++hmNetNext);
            pkg.Write(cmd);
            ZRoutedRpc.instance.InvokeRoutedRPC(hmNetPeer, "PT_QAHMCmd", pkg);
            Line("    B <- " + cmd + " (sent)");
        }

        private static string HmGraves(long owner = 0L)
        {
            // An owner of 0 lists every player grave; any other value keeps only that player's
            // graves.
            return string.Join("; ", Encounters.ZdoRegistry.Of("Player_tombstone", null)
                .Where(z => owner == 0L || z.GetLong(ZDOVars.s_owner, 0L) == owner)
                .Select(z => z.GetLong(ZDOVars.s_owner, 0L) + " at " + z.GetPosition().ToString("0.0") + " owner " + z.GetOwner()));
        }

        // Both players walk deep, both die, and both must wake and keep their graves in the lobby.
        private static IEnumerator HmNetWipe(HallMapRun run, long me, long peer, ZDOID gateId)
        {
            string sB = "";
            Action<string> keep = s => sB = s;
            Vector3 deep = run.Plan.ArenaAt + new Vector3(0f, 0.5f, 6f);
            Vector3 start = run.Local(Player.m_localPlayer.transform.position);
            // Seven stops spread evenly from the start to the deep point, each at floor height
            // 0.5.
            for (int h = 1; h <= 7; h++)
            {
                Vector3 step = Vector3.Lerp(start, deep, h / 7f);
                step.y = 0.5f;
                // Player B is sent 2 m to the side of A's stop, so the two players do not stand on
                // the same spot.
                Vector3 beside = step + new Vector3(2f, 0f, 0f);
                HmNetSend("move " + beside.x.ToString(CultureInfo.InvariantCulture)
                    + " " + beside.y.ToString(CultureInfo.InvariantCulture)
                    + " " + beside.z.ToString(CultureInfo.InvariantCulture));
                yield return W(0.5f);
                Move(Player.m_localPlayer, run.World(step));
                yield return W(3.5f);
            }
            yield return W(5f);
            yield return HmNetCmd("state", keep, 30f);
            // The record may be replaced while walking, so the current one is preferred over the
            // old one.
            run = HallMapRun.Mine ?? run;
            if (run == null || !run.Valid)
            {
                Ac(false, "A lost the record going deep");
                yield break;
            }
            Vector3 lobby = run.LobbySpawnWorld;
            float dist = HallsRooms.Flat(run.Z.GetPosition(), lobby);
            Line("  record: " + run.Diagnose() + "; " + dist.ToString("0") + " m from the lobby; B " + sB);
            // The run record must lie more than 180 m, measured flat, from the lobby spawn.
            Ac(dist > 180f, "the record stands deep, " + dist.ToString("0") + " m from the lobby");

            // The flag chooses which player dies first, so both orders of death can be tested.
            if (hmNetWipeHostFirst)
            {
                HmNetDie();
                yield return W(1f);
                yield return HmNetCmd("dieq", keep, 10f);
            }
            else
            {
                yield return HmNetCmd("dieq", keep, 10f);
                yield return W(1f);
                HmNetDie();
            }
            Line("  both fall: " + sB);
            // Gives up to 5 s to see A die, then up to 70 s to wake alive and settled.
            yield return Until(() => Player.m_localPlayer == null || Player.m_localPlayer.IsDead(), 5f);
            yield return Until(() => Player.m_localPlayer != null && !Player.m_localPlayer.IsDead() && !Player.m_localPlayer.IsTeleporting(), 70f);
            // LetDie is switched off once A is back on its feet.
            LetDie = false;
            yield return W(2f);

            Player p = Player.m_localPlayer;
            p.SetGodMode(true);
            HallMapRun mine = HallMapRun.Mine;
            Ac(mine != null && mine.InLobby(p.transform.position),
                string.Format("A woke in the lobby: {0:0} run {1}", p.transform.position, mine?.Status));
            yield return HmNetCmd("state", keep, 120f);
            string[] parts = HmNetParts(sB);
            // B's state reply splits into fields: field 3 must be "lobby", field 6 "alive", and
            // field 7 anything but "nofloor".
            Ac(parts.Length > 7 && parts[3] == "lobby" && parts[6] == "alive" && parts[7] != "nofloor",
                "B woke on a floor in the lobby: " + sB);
            Line("  B graves: " + HmGraves(peer));
            if (mine != null) Line("  record: " + mine.Diagnose());
            ScreenCapture.CaptureScreenshot(Out + ".wake.png");
            yield return HmNetCmd("shot wake", s => { }, 10f);

            // The 50 s wait is there to catch a player who wakes in the lobby but then falls or
            // drifts off its floor.
            yield return W(50f);
            yield return HmNetCmd("state", keep, 30f);
            parts = HmNetParts(sB);
            p = Player.m_localPlayer;
            mine = HallMapRun.Mine;
            Ac(mine != null && mine.InLobby(p.transform.position)
               && Physics.Raycast(p.transform.position + Vector3.up, Vector3.down, 6f, HallMapRun.SolidMask, QueryTriggerInteraction.Ignore),
                string.Format("A still stands on the lobby's floor past 50 s: {0:0}", p.transform.position));
            Ac(parts.Length > 7 && parts[3] == "lobby" && parts[6] == "alive" && parts[7] != "nofloor",
                "B still stands on the lobby's floor past 50 s: " + sB);

            yield return HmNetCmd("grave", keep, 10f);
            Ac(sB.Contains("|lobby|"), "B's grave stands in the lobby: " + sB);
            Line("  B graves: " + HmGraves(peer));
            if (mine != null) Line("  record: " + mine.Diagnose());
            if (mine != null)
            {
                string g = HmNetGrave(p);
                Ac(g.Contains("|lobby|"), "A's grave stands in the lobby: " + g);
            }

            yield return HmNetCmd("leave", keep, 70f);
            parts = HmNetParts(sB);
            Ac(parts.Length > 3 && parts[3] == "world", "B went out through the lobby's way out: " + sB);
            yield return W(4f);
            // B goes back in through the gate named by its ZDOID.
            yield return HmNetCmd("enter " + gateId.UserID + " " + gateId.ID, keep, 70f);
            parts = HmNetParts(sB);
            Ac(parts.Length > 3 && parts[3] == "lobby", "B came back through the gate, into the lobby: " + sB);
            yield return W(4f);
            yield return HmNetCmd("grave", keep, 10f);
            // After B leaves and comes back, the grave must be kinematic and must still stand in
            // the lobby.
            Ac(sB.Contains("|kinematic|lobby|"), "B's grave after B left and came back: " + sB);
            Line("  B graves: " + HmGraves(peer));
        }
    }
}
