/*
 * Self-test steps and helpers for hall maps and the halls. MapLayers checks that each room icon
 * matches its painted tablet and sign layers, places rooms on a fake gate's map window and takes a
 * screenshot. MapDrops tallies seeded, simulated currency rolls at three altitudes. The H-helpers
 * support a halls run: HTests sets the test tunables, HGate spawns a gate and records its site in
 * hTestSites, HEnter waits for entry, HSolve forces the trials, and HCleanup deletes the records
 * for every recorded site. HSolve fills hSeen, which HVanillaDrops reads later, and HSolve also
 * raises and resets Time.timeScale.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using PassiveTree.Encounters;
using PassiveTree.Encounters.Halls;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Loot;
using UnityEngine;
using Random = System.Random;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Coroutine that checks the registry, then compares pixels, then drives the map window
        /// with a screenshot, and finally tears down the fake gate and session it created.
        /// </summary>
        private static System.Collections.IEnumerator MapLayers(Player p, string g)
        {
            Line("  -- layers");
            List<string> missing = HallMapItems.MissingLayers().ToList();
            // Passes only when no layer is missing and every layer id resolves to a loaded sprite.
            Ac(missing.Count == 0 && HallMapItems.AllLayers().All(id => HallMapItems.Layer(id) != null),
                missing.Count == 0 ? $"all {HallMapItems.AllLayers().Count()} painted layers are in the icon registry (family hmap) and load" : "layers missing from the registry: " + string.Join(AgComma, missing));

            // sample gathers a description for each failing room, and worst keeps the largest
            // colour error seen across all compared icons.
            List<string> sample = new List<string>();
            float worst = 0f;
            // The pixel comparison needs every layer, so it is skipped entirely when any layer is
            // missing; the next assertion then fails on missing.Count alone.
            if (missing.Count == 0)
            {
                foreach (RoomDef r in HallMapDefs.Rooms)
                {
                    Sprite icon = ItemIcon(r.Id);
                    // A room with no icon, no texture, or a texture not 64 wide is reported and
                    // left out of worst.
                    if (icon == null || icon.texture == null || icon.texture.width != 64)
                    {
                        sample.Add(r.Id + " (no 64 px icon)");
                        continue;
                    }

                    // The room's icon pixels at 64 px are compared against the tablet layer with
                    // the sign layer composited over it, giving a mean colour difference.
                    float err = MeanColorDiff(HallMapItems.Pixels(icon, 64), CompositeSign(HallMapItems.TabletLayer(r), HallMapItems.SignLayer(r)));
                    worst = Mathf.Max(worst, err);
                    // Any error at or above LumClipMax counts as a mismatch, and the error value
                    // is printed to three decimals.
                    if (err >= LumClipMax)
                    {
                        sample.Add(r.Id + $" ({err:0.000})");
                    }
                }
            }

            Ac(missing.Count == 0 && sample.Count == 0,
                sample.Count == 0 ? $"all {HallMapDefs.Rooms.Count} room icons are their tablet + sign layers, 1:1 (worst error {worst:0.000})" : "rooms not on their painted layers: " + string.Join(AgComma, sample));

            Sprite roomsMap = ItemIcon("PT_HallMap");
            // This is a reference comparison: the item icon must be the very sprite returned for
            // the "map" layer.
            Ac(roomsMap != null && roomsMap == HallMapItems.Layer("map"), "the map of the halls shows the painted map layer");
            // A few rooms, a gate on the map, and the window open on it.
            string[] rooms =
            [
                "PT_HallRoom_Forge_Mountain", "PT_HallRoom_Burial_Swamp", "PT_HallRoom_Forge_Forest",
                "PT_HallRoom_Armory_Mountain", "PT_HallRoom_Armory_Ash",
            ];
            // Adds two of each listed room so that there is stock to place from and still a room
            // left in the grid for the tooltip.
            foreach (string rid in rooms)
            {
                p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(rid), 2);
            }

            // A fake gate entry for this gate id (found, level 200, Ash, at the player), which is
            // removed again in the teardown at the end.
            HallMapServer.TestGates[g] = new HallMapServer.GateInfo { Found = true, Level = 200, Biome = Theme.Ash, Pos = p.transform.position };
            HallMapWindow.Open(g);
            // Waits up to 6 s for the window's session to belong to this gate; the next lines
            // assume Session is set.
            yield return Until(() => HallMapWindow.Session != null && HallMapWindow.Session.Gate == g, 6f);
            yield return W(0.6f);
            // Skips the first open cell and takes up to three more, so the loop below uses at most
            // placed[0..2] and runs fewer times on a short route.
            List<(int x, int z)> route = HallMapBoard.OpenRoute(HallMapWindow.Session.Board).Skip(1).Take(3).ToList();
            string[] placed = { "PT_HallRoom_Forge_Mountain", "PT_HallRoom_Burial_Swamp", "PT_HallRoom_Forge_Forest" };
            for (int i = 0; i < route.Count; i++)
            {
                // Places one copy of the matching room on each route cell, letting the player
                // settle after each placement.
                HallMapWindow.PlaceFrom(HallMapWindow.Session, p.GetInventory(), One(p, placed[i]), route[i].x, route[i].z);
                yield return Settled(p);
            }

            // One settled frame: the page file with the rooms and their icons on it.
            HallMapWindow.TestRedraw();
            yield return W(0.6f);
            // A room's tooltip in the shot.
            InventoryGui inv = InventoryGui.instance;
            ItemDrop.ItemData one = One(p, "PT_HallRoom_Forge_Mountain");
            // Finds the grid element at the item's slot; el stays null if the room is no longer in
            // the inventory, and the tooltip steps are then skipped.
            InventoryElement el = one != null ? inv.m_playerGrid.GetElement(one.m_gridPos.x, one.m_gridPos.y, p.GetInventory().GetWidth()) : null;
            if (el != null)
            {
                // Starts the hover by hand so the room's tooltip is visible in the screenshot
                // taken below.
                el.m_tooltip.OnHoverStart(el.gameObject);
            }
            yield return W(0.8f);
            yield return Shot("hallmaps-layers", 0.3f);
            if (el != null)
            {
                UITooltip.HideTooltip();
            }

            // Teardown undoes the setup: it closes the window, forgets this player's data for the
            // gate, and drops the fake gate and the client session.
            HallMapWindow.Close();
            HallMapServer.Forget(g, p.GetPlayerID());
            HallMapServer.TestGates.Remove(g);
            HallMapClient.Sessions.Remove(g);
        }

        /// <summary>
        /// Rolls the currency reward n times from a fixed seed (4243), so equal inputs give the
        /// same tally, and counts each reward by prefab name, with "-" when nothing or no prefab
        /// dropped.
        /// </summary>
        private static Dictionary<string, int> CurrencyRolls(Player p, string biome, int level, string source, int n, float altitude)
        {
            Dictionary<string, int> tally = new Dictionary<string, int>();
            Random rng = new Random(4243);
            // Simulating stays set only for the rolls; the finally block clears it even if a roll
            // throws.
            LootDrops.Simulating = true;
            try
            {
                for (int i = 0; i < n; i++)
                {
                    LootDrops.Reward r = LootDrops.CurrencyFor(new LootDrops.Context
                    {
                        Source = source, EventId = "hallmaps",
                        Pos = new Vector3(p.transform.position.x, altitude, p.transform.position.z),
                        Level = level, Gate = p, Biome = biome, Creature = "Greydwarf",
                    }, rng);
                    string name = r?.Prefab != null ? r.Prefab.name : "-";
                    // For a new name c stays 0, so the first hit stores 1.
                    tally.TryGetValue(name, out int c);
                    tally[name] = c + 1;
                }
            }
            finally
            {
                LootDrops.Simulating = false;
            }

            return tally;
        }

        /// <summary>
        /// Coroutine that checks, first by reflection and Harmony and then by simulated rolls,
        /// where room drops can come from.
        /// </summary>
        private static System.Collections.IEnumerator MapDrops(Player p)
        {
            Line("  -- drops");
            // The book declares no loot source of its own: a room drops only through the catalogue's currency roll.
            Ac(typeof(HallMapDrops).GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic).Length == 0
                && HarmonyLib.Harmony.GetAllPatchedMethods().All(m => HarmonyLib.Harmony.GetPatchInfo(m).Postfixes.All(x => x.PatchMethod.DeclaringType?.DeclaringType != typeof(HallMapDrops))),
                "the book's own room drop channel is gone: rooms come only from the loot catalogue's currency roll");
            // A family page in the currency roll: outside it can fall, in a local dungeon not, past the halls gate again.
            Dictionary<string, int> out_ = CurrencyRolls(p, "BlackForest", 19, "creature", 4000, 30f);
            // Same biome, level, source and seed, but at three heights (30, 4402 and 5030); the
            // assertion expects rooms at the first and third and none at the dungeon height.
            Dictionary<string, int> dungeon = CurrencyRolls(p, "BlackForest", 19, "creature", 4000, 4400 + 2f);
            Dictionary<string, int> inHalls = CurrencyRolls(p, "BlackForest", 19, "creature", 4000, 5030f);
            Ac(CountN(out_) > 0 && CountN(dungeon) == 0 && CountN(inHalls) > 0, $"rooms from the currency roll: outside {CountN(out_)}, a local dungeon {CountN(dungeon)}, inside the halls {CountN(inHalls)} of {4000}");
            // Has no waits; it is an iterator only so it fits the same step sequence as the
            // others.
            yield break;
        }

        /// <summary>
        /// Polls ok every 0.25 s and ends at once if it is already true; with max 6 that is at most
        /// 24 waits. It ends silently on timeout, so callers re-check their condition afterwards.
        /// </summary>
        private static System.Collections.IEnumerator Until(Func<bool> ok, float max)
        {
            for (float t = 0f; t < max && !ok(); t += 0.25f)
            {
                yield return W(0.25f);
            }
        }

        private static List<HallsProp> HProps(HallsRun run, PropKind k)
        {
            // Scans every HallsProp in the scene without sorting, so FirstOrDefault in callers
            // picks an arbitrary match.
            return UnityEngine.Object.FindObjectsByType<HallsProp>(FindObjectsSortMode.None)
                .Where(x => x.Run == run && x.Kind == k)
                .ToList();
        }

        private static HallsGate HGate(Player p, int level)
        {
            // The gate goes 62 m ahead of the player and is snapped to solid ground when it is
            // found; otherwise it keeps the player's height.
            Vector3 fw = Fw(p);
            Vector3 pos = p.transform.position + fw * 62f;
            if (ZoneSystem.instance.GetSolidHeight(pos, out float ground, 1000))
            {
                pos.y = ground;
            }

            // Rotated to face back along -fw, that is, towards the player.
            HallsGate gate = HallsGate.SpawnAt(pos, Quaternion.LookRotation(-fw).eulerAngles.y);
            gate.GetComponent<ZNetView>().GetZDO().Set("pt.enc.lvl", level);
            // Recording the site lets HCleanup find both this gate and the runs started from it.
            hTestSites.Add(gate.Site);
            // Leaves the player 7 m in front of the gate, which is 55 m from the starting point,
            // and 0.5 m up.
            Move(p, pos - fw * 7f + Vector3.up * 0.5f);
            return gate;
        }

        /// <summary>
        /// Deletes a networked object: it does nothing for a null ZDO, takes ownership first,
        /// destroys the live instance through ZNetScene when there is one, and otherwise destroys
        /// the ZDO directly.
        /// </summary>
        private static void HRemove(ZDO z, GameObject go)
        {
            if (z == null)
            {
                return;
            }

            if (!z.IsOwner())
            {
                z.SetOwner(ZDOMan.GetSessionID());
            }

            if (go != null && ZNetScene.instance != null)
            {
                ZNetScene.instance.Destroy(go);
                return;
            }

            ZDOMan.instance.DestroyZDO(z);
        }

        /// <summary>
        /// Removes every halls run record in which this player is listed in the party or is the
        /// initiator, so an earlier run cannot be picked up; errors are logged, not thrown.
        /// </summary>
        private static void HPurgeMine(Player p)
        {
            try
            {
                long me = p.GetPlayerID();
                int removed = 0;
                List<ZDO> zdos = new List<ZDO>();
                int index = 0;
                // The iterative query returns true once every batch has been collected, so the
                // empty loop simply calls it until it is done.
                while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("PoV_HallsRun", zdos, ref index))
                {
                }

                foreach (ZDO z in zdos)
                {
                    if (HallsRun.Ids(z.GetString("h.party", "")).Contains(me) || z.GetLong("h.init", 0L) == me)
                    {
                        ZNetView view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(z) : null;
                        HRemove(z, view != null ? view.gameObject : null);
                        removed++;
                    }
                }

                if (removed > 0)
                {
                    Line($"  removed {removed} earlier run record(s) of this character");
                }
            }
            catch (Exception e)
            {
                Line("  ! purge: " + e.Message);
            }
        }

        /// <summary>
        /// Deletes run records whose h.gateid, and gates whose h.gsite, is one of the recorded test
        /// sites, then clears the list; an early return or an exception leaves the sites for a
        /// later call.
        /// </summary>
        private static void HCleanup()
        {
            try
            {
                if (hTestSites.Count == 0 || ZDOMan.instance == null)
                {
                    return;
                }

                int runs = 0;
                int gates = 0;
                foreach ((string prefab, string key) in new[] { ("PoV_HallsRun", "h.gateid"), ("PoV_HallsGate", "h.gsite") })
                {
                    List<ZDO> zdos = new List<ZDO>();
                    int index = 0;
                    while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, zdos, ref index))
                    {
                    }

                    foreach (ZDO z in zdos)
                    {
                        if (hTestSites.Contains(z.GetString(key, "")))
                        {
                            ZNetView view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(z) : null;
                            HRemove(z, view != null ? view.gameObject : null);
                            if (prefab == "PoV_HallsRun")
                            {
                                runs++;
                            }
                            else
                            {
                                gates++;
                            }
                        }
                    }
                }

                Line($"  cleanup: {gates} test gate(s) and {runs} run record(s) removed");
                hTestSites.Clear();
            }
            catch (Exception e)
            {
                Line("  ! cleanup: " + e.Message);
            }
        }

        private static System.Collections.IEnumerator HEnter(Player p, HallsGate g, bool fresh = false)
        {
            // Waits up to 30 s for the local player to be above y 3000, not teleporting and
            // holding a run, then gives the scene 1.5 s to settle.
            HallsGate.Enter(g, p, fresh);
            yield return Until(() => Player.m_localPlayer != null
                && Player.m_localPlayer.transform.position.y > 3000f
                && !Player.m_localPlayer.IsTeleporting()
                && HallsRun.Mine != null, 30f);
            yield return W(1.5f);
        }

        private static void HTests(bool on)
        {
            // On sets fixed test values; off passes null for each of the same four keys to clear
            // the overrides.
            Tunables.TestSet("halls.maps", on ? 0f : (float?)null);
            Tunables.TestSet("halls.floor-rooms", on ? 1f : (float?)null);
            Tunables.TestSet("halls.watch", on ? 6f : (float?)null);
            Tunables.TestSet("halls.cooldown-days", on ? 0f : (float?)null);
        }

        /// <summary>
        /// Collects the drop prefabs of every creature that HSolve has hit so far, then counts
        /// loose item drops of those prefabs lying in the run's room or treasury.
        /// </summary>
        private static int HVanillaDrops(HallsRun run)
        {
            HashSet<string> names = new HashSet<string>();
            foreach (string seen in hSeen)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(seen);
                CharacterDrop drops = prefab != null ? prefab.GetComponent<CharacterDrop>() : null;
                if (drops == null)
                {
                    continue;
                }

                foreach (CharacterDrop.Drop drop in drops.m_drops)
                {
                    if (drop.m_prefab != null)
                    {
                        names.Add(drop.m_prefab.name);
                    }
                }
            }

            return UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Count(d => d != null
                && names.Contains(Utils.GetPrefabName(d.gameObject))
                && (run.InRoom(d.transform.position) || run.InTreasury(d.transform.position)));
        }

        private static bool HWayBackInFrame(HallsRun run, HallsProp b, out string why)
        {
            // Finds the entry aperture from the current layout; when the entry has a width, the
            // anchor's z is set to 0 before it is converted to world space.
            Layout layout = run.LayoutOf(run.SetKind(), run.CurrentTrial);
            Vector3 anchor = layout.Anchor("entry", Vector3.zero);
            Vector3 size = layout.SizeOf("entry", 0);
            Vector3 aperture = run.World(HallsRun.RoomAt, size.x > 0f ? new Vector3(anchor.x, anchor.y, 0f) : anchor);
            HallsDoor door = b.GetComponent<HallsDoor>();
            float dist = Vector3.Distance(b.transform.position, aperture);
            // With no entry size any door fits; otherwise both door dimensions must be within 0.15
            // m, so a 2.0 x 3.0 door fits a 2.1 x 3.0 aperture.
            bool fits = size.x <= 0f
                || door != null && Mathf.Abs(door.Width - size.x) < 0.15f && Mathf.Abs(door.Height - size.y) < 0.15f;
            // why is filled on every call so the caller can log it whether the check passes or
            // fails.
            why = string.Format("{0:0.00} m from the aperture, opening {1:0.0} x {2:0.0} (aperture {3:0.0} x {4:0.0})",
                dist, door?.Width, door?.Height, size.x, size.y);
            return dist <= 0.3f & fits;
        }

        /// <summary>
        /// Forces the current trial every 0.5 s while the run stays in phase 1 and status 1. t
        /// counts only those 0.5 s waits, so nested waits can stretch the real time past max.
        /// </summary>
        private static System.Collections.IEnumerator HSolve(Player p, HallsRun run, float max = 150f)
        {
            float t = 0f;
            while (t < max && run.Phase == 1 && run.Status == 1)
            {
                // The player reference is refreshed on every pass; if it is gone, time scale is
                // reset before leaving.
                p = Player.m_localPlayer;
                if (p == null)
                {
                    Time.timeScale = 1f;
                    yield break;
                }

                HashSet<int> shut = HallsSuite.IsSuite(run.RoomLayout) ? run.ShutChambers() : new HashSet<int>();
                foreach (Character c in Character.GetAllCharacters().ToList())
                {
                    if (c == null || c.IsPlayer() || c.IsDead())
                    {
                        continue;
                    }

                    // Skips only characters that are neither mobs nor inside the room, so mobs are
                    // hit wherever they are.
                    if (!HallsRun.IsMob(c) && !run.InRoom(c.transform.position))
                    {
                        continue;
                    }

                    // In a suite, creatures in chambers that are still shut are left alone.
                    if (shut.Contains(HallsSuite.ChamberOf(run.RoomLayout, run.Local(c.transform.position) - HallsRun.RoomAt)))
                    {
                        continue;
                    }

                    // Records the prefab name for HVanillaDrops before the creature is hit.
                    hSeen.Add(Utils.GetPrefabName(c.gameObject));
                    c.Damage(HKill(p, c.transform.position));
                }

                Trial tr = run.CurrentTrial;
                int prog = run.Z.GetInt("h.p", 0);
                // With no trial set, it moves the player beside the fire once they are more than 3
                // m away on the flat.
                if (tr == default(Trial))
                {
                    HallsProp fire = HProps(run, PropKind.Fire).FirstOrDefault();
                    if (fire != null && HallsRooms.Flat(p.transform.position, fire.transform.position) > 3f)
                    {
                        Move(p, fire.transform.position + fire.transform.right * 2.2f + Vector3.up * 0.4f);
                    }
                }

                // Suites are driven through HSuite on every pass, except during Embers, which uses
                // HCourse below.
                if (HallsSuite.IsSuite(run.RoomLayout) && tr != Trial.Embers)
                {
                    yield return HSuite(run);
                }

                if (tr == Trial.Seals)
                {
                    foreach (HallsProp seal in HProps(run, PropKind.Seal))
                    {
                        // Seal state 1 is hit for Seals; Rift and Blight hit anything not yet in
                        // state 2.
                        if (run.SealState(seal.Idx) == 1)
                        {
                            seal.Damage(HKill(p, seal.transform.position));
                        }
                    }
                }

                if (tr == Trial.Rift)
                {
                    foreach (HallsProp seal in HProps(run, PropKind.Seal))
                    {
                        if (run.SealState(seal.Idx) != 2)
                        {
                            seal.Damage(HKill(p, seal.transform.position));
                        }
                    }
                }

                if (tr == Trial.Hearths)
                {
                    foreach (HallsProp brazier in HProps(run, PropKind.Brazier))
                    {
                        // Only the brazier whose index equals the progress counter h.p is lit, so
                        // the braziers are lit one per pass, in order.
                        if (brazier.Idx == prog && !run.BrazierLit(brazier.Idx))
                        {
                            brazier.Interact(p, false, false);
                        }
                    }
                }

                if (tr == Trial.Embers && run.Z.GetBool("h.su", false))
                {
                    if (HallsSuite.IsSuite(run.RoomLayout))
                    {
                        yield return HCourse(run);
                    }
                    else
                    {
                        Vector3 fin = run.Finish();
                        Vector3 from = run.Local(p.transform.position) - HallsRun.RoomAt;
                        // Walks from the player's local position to the finish in 11 steps, from k
                        // = 0 to 1 by 0.1; the 1.0001 bound keeps the last step despite float
                        // drift, and each step waits 0.35 s.
                        for (float k = 0f; k <= 1.0001f && run.Phase == 1; k += 0.1f)
                        {
                            Move(p, run.World(HallsRun.RoomAt, Vector3.Lerp(from, fin, k) + Vector3.up * 0.4f));
                            yield return W(0.35f);
                        }
                    }
                }

                if (tr == Trial.Altars)
                {
                    foreach (HallsProp altar in HProps(run, PropKind.Altar))
                    {
                        // Lights every unlit altar, with 0.3 s between each.
                        if (!run.AltarLit(altar.Idx))
                        {
                            altar.Interact(p, false, false);
                            yield return W(0.3f);
                        }
                    }
                }

                if (tr == Trial.Blight)
                {
                    foreach (HallsProp core in HProps(run, PropKind.Core))
                    {
                        if (run.SealState(core.Idx) != 2)
                        {
                            core.Damage(HKill(p, core.transform.position));
                        }
                    }
                }

                if (tr == Trial.Monolith)
                {
                    HallsProp monolith = HProps(run, PropKind.Monolith).FirstOrDefault();
                    if (monolith != null && HallsRooms.Flat(p.transform.position, monolith.transform.position) > 5f)
                    {
                        Move(p, monolith.transform.position + Vector3.right * 3f + Vector3.up * 0.4f);
                    }
                    // Speeds up time sixfold to get through the monolith wait; it stays raised
                    // until the reset after the loop.
                    Time.timeScale = 6f;
                }

                if (tr == Trial.Relic)
                {
                    // Interacts with the pedestal if the player carries this run's relic,
                    // otherwise with a niche to pick the relic up.
                    bool carrying = p.GetInventory().GetAllItems().Any(i => HallsUse.IsRelic(i, run));
                    HallsProp target = HProps(run, carrying ? PropKind.Pedestal : PropKind.Niche).FirstOrDefault();
                    if (target != null)
                    {
                        target.Interact(p, false, false);
                    }
                }

                yield return W(0.5f);
                t += 0.5f;
            }

            // Reset after the loop, however it ended by time, phase or status; an early yield
            // break when the player is gone resets it first.
            Time.timeScale = 1f;
        }

        /// <summary>
        /// Counts the loose item drops strictly closer than r metres in three dimensions.
        /// </summary>
        private static int HDrops(Vector3 at, float r)
        {
            return UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Count(d => d != null && Vector3.Distance(d.transform.position, at) < r);
        }

        private static void HLook(Player p, Vector3 at)
        {
            // Turns the player horizontally only, and does nothing when the target is within 0.1 m
            // on the flat, which avoids normalizing a near-zero vector.
            Vector3 dir = at - p.transform.position;
            dir.y = 0f;
            if (dir.sqrMagnitude > 0.01f)
            {
                p.SetLookDir(dir.normalized, 0f);
                p.transform.rotation = Quaternion.LookRotation(dir);
            }
        }

        /// <summary>
        /// After the death body runs, it stops letting the player die and waits up to 60 s for a
        /// live, non-teleporting local player. It then protects and heals them, leaves the run if
        /// one is still held, waits for the player to drop below y 3000 and returns them to the
        /// arena.
        /// </summary>
        private static System.Collections.IEnumerator HallsDeathStep(Player p)
        {
            yield return HallsDeathBody(p);
            LetDie = false;
            yield return Until(() => Player.m_localPlayer != null
                && !Player.m_localPlayer.IsDead()
                && !Player.m_localPlayer.IsTeleporting(), 60f);
            Player me = Player.m_localPlayer;
            if (me == null)
            {
                yield break;
            }

            me.SetGodMode(true);
            me.SetHealth(me.GetMaxHealth());
            HallsRun run = HallsRun.Mine;
            if (run != null)
            {
                HallsUse.Leave(run, me);
            }

            yield return Until(() => Player.m_localPlayer != null
                && Player.m_localPlayer.transform.position.y < 3000f
                && !Player.m_localPlayer.IsTeleporting(), 25f);
            yield return ToArena(Player.m_localPlayer);
            bool alive = Player.m_localPlayer != null && !Player.m_localPlayer.IsDead();
            Line($"  hallsdeath: back at the arena, alive ({alive})");
        }

        private static Vector3 Avg(List<Vector3> l)
        {
            // A null or empty list gives Vector3.zero, not an exception from Average.
            if (l != null && l.Count != 0)
            {
                return new Vector3(l.Average(x => x.x), l.Average(x => x.y), l.Average(x => x.z));
            }

            return Vector3.zero;
        }

        private static string L3(Vector3 v)
        {
            // Prints x and y to three decimals and z as a percentage, so (0.1234, 0.5, 0.05)
            // prints as "0.123/0.500/5.0%".
            return $"{v.x:0.000}/{v.y:0.000}/{v.z * 100f:0.0}%";
        }
    }
}
