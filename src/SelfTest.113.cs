/*
 * Runs in-world self-tests as coroutines that drive the mod's features and log results through Ac
 * and Line, with acBad counting failed checks from a zero reset at the start of each step.
 * World1110Step runs a burial ship, crypt clearance, a halls gate, unsticking and a hall-map
 * follower in sequence, each stage removing what it spawned before the next. WorldReload1209Step
 * saves world keys, plants bad ids in the wanderers' saved keys and restores everything at the
 * end. The remaining helpers pick weapons, attack ranges, casters and ammunition from a gem's text
 * and find flat open ground, with Move placing a body and its rigidbody together.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using PassiveTree.Encounters;
using PassiveTree.Encounters.Halls;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Loot;
using PassiveTree.Gems;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // A burial ship woken by the server's claim, Ground keeping clear of a crypt, a halls
        // gate beside the place and facing away, a body unstuck from a rock, and a follower
        // brought through a hall map's great door and a sealed room.
        static IEnumerator World1110Step(Player p)
        {
            // ErrStart here and ErrStop in the finally block bracket the whole step, so the error
            // count printed at the end covers every stage.
            ErrStart();
            acBad = 0;
            Clear(p);
            // God mode keeps the player alive through guardians and sealed fights; the finally
            // block turns it off again.
            p.SetGodMode(true);
            yield return ToArena(p);
            HmPurgeMine(p);
            Vector3 arena = p.transform.position;
            Vector3 fw = Fw(p);

            Vector3 shipAt = arena + fw * 14f;
            float solid;
            // Drops the spot to the solid height when one is found; otherwise the ship keeps the
            // arena's height 14 m ahead.
            if (ZoneSystem.instance.GetSolidHeight(shipAt, out solid, 1000)) { shipAt.y = solid; }
            // The yaw is fw's yaw plus 180, so the ship faces back along -fw toward the player.
            BurialShip ship = BurialShip.SpawnAt(shipAt, 180f + Quaternion.LookRotation(fw).eulerAngles.y, BurialShip.Cargo.Warrior, BurialShip.Hazard.None, 3, true);
            Ac(ship != null, "t2202: a ship placed");
            if (ship != null)
            {
                yield return W(1f);
                ZDO zdo = ship.GetComponent<ZNetView>().GetZDO();
                // The record's revision is read just before Interact and again after it, so the
                // difference counts only the writes the interaction made, e.g. 10 before and 12
                // after passes, while 13 fails.
                uint before = zdo.DataRevision;
                ship.Interact(p, false, false);
                uint written = zdo.DataRevision - before;
                Ac(ship.StateNow == 1 && zdo.GetOwner() == ZDOMan.GetSessionID(), string.Format("t2202: woken by the server's claim, owner the waker (state {0})", ship.StateNow));
                Ac(written == 2u, string.Format("t2202: the claim's callback wrote nothing (record's revision +{0}, 2 are the server's own state and by; more would outrank the server's update on a remote client)", written));
                // Live burial-ship mobs count as guardians; dead or null characters are skipped so
                // the count is of ones still standing.
                Func<Character, bool> guardian = c => c != null && !c.IsDead() && BurialShip.IsMob(c);
                yield return Until(() => Character.GetAllCharacters().Any(guardian), 10f);
                int standing = Character.GetAllCharacters().Count(guardian);
                Ac(standing > 0 && ship.Wave == 1, string.Format("t2202: the first wave stands: {0} guardians, wave {1}", standing, ship.Wave));
                // Walks a copy of the character list while destroying mobs, then removes the ship,
                // so no guardian is left to interfere with later stages.
                foreach (Character mob in Character.GetAllCharacters().ToList())
                {
                    if (mob != null && BurialShip.IsMob(mob)) { ZNetScene.instance.Destroy(mob.gameObject); }
                }
                ZNetScene.instance.Destroy(ship.gameObject);
                yield return W(0.5f);
            }

            // Takes the nearest location whose prefab name starts with "Crypt" and whose exterior
            // radius is at least 11 m.
            ZoneSystem.LocationInstance crypt = ZoneSystem.instance.m_locationInstances.Values
                .Where(li => li.m_location != null && li.m_location.m_exteriorRadius >= 11f && li.m_location.m_prefabName.StartsWith("Crypt"))
                .OrderBy(li => Vector3.Distance(li.m_position, arena))
                .FirstOrDefault();
            // A found crypt is told by m_location being set, since the test reads that field and
            // not crypt itself.
            Ac(crypt.m_location != null, "t2189: a real crypt found in the world's plan" + (crypt.m_location != null ? string.Format(" ({0}, exterior {1:0})", crypt.m_location.m_prefabName, crypt.m_location.m_exteriorRadius) : ""));
            if (crypt.m_location != null)
            {
                Ac(Encounter.NearLocation(crypt.m_position, 5f, null), "t2189: the crypt's origin counts as taken");
                // The fixed seed makes the 60 Ground calls repeatable from run to run.
                System.Random rng = new System.Random(7);
                int found = 0, inside = 0;
                float exterior = crypt.m_location.m_exteriorRadius;
                float nearest = 1e9f;
                for (int k = 0; k < 60; k++)
                {
                    Vector3? spot = Encounter.Ground(crypt.m_position, 45f, 5f, 16, rng, 1.6f, 14f, false);
                    if (!spot.HasValue) { continue; }
                    found++;
                    float off = HallsRooms.Flat(spot.Value, crypt.m_position);
                    nearest = Mathf.Min(nearest, off);
                    // A spot counts as inside when its HallsRooms.Flat distance falls under the
                    // exterior radius plus 14 m, e.g. a 12 m exterior makes 26 m the limit; misses
                    // from Ground are skipped and count toward neither total.
                    if (off < exterior + 14f) { inside++; }
                }
                Ac(inside == 0, string.Format("t2189: Ground kept every spot clear of the crypt's exterior: {0} found, {1} inside {2:0} m, the nearest at {3:0.0}", found, inside, exterior + 14f, nearest));
            }

            Vector3 center = arena;
            bool placed = false;
            Vector2s zone = default(Vector2s);
            // Tries a point 90 m off on each of the four sides and keeps the first one where
            // PlaceBeside accepts, leaving center and zone set to that point.
            foreach (Vector3 side in new[] { Vector3.right, Vector3.left, Vector3.forward, Vector3.back })
            {
                Vector3 beside = arena + side * 90f;
                zone = ZoneSystem.GetZone(beside);
                if (HallsGate.PlaceBeside(zone, beside, Heightmap.FindBiome(beside), false)) { placed = true; center = beside; break; }
            }
            Ac(placed, "t2189: an entrance found ground beside the place");
            if (placed)
            {
                yield return W(1f);
                HallsGate gate = null;
                float best = 1e9f;
                // The gate is found as the nearest HallsGate to the chosen point after a
                // one-second wait; best stays at 1e9 when none exists, which fails the range
                // check.
                foreach (HallsGate g in UnityEngine.Object.FindObjectsByType<HallsGate>(FindObjectsSortMode.None))
                {
                    float dist = Vector3.Distance(g.transform.position, center);
                    if (dist < best) { best = dist; gate = g; }
                }
                Ac(gate != null && best >= 14f && best <= 110f, string.Format("t2189: the gate stands beside, not on: {0:0.0} m", best));
                if (gate != null)
                {
                    Vector3 outward = gate.transform.position - center;
                    outward.y = 0f;
                    // Rotation times Vector3.back is the way out of the door; its dot with the
                    // flattened, normalized outward direction must exceed LumShare.
                    float dot = Vector3.Dot(gate.transform.rotation * Vector3.back, outward.normalized);
                    Ac(dot > LumShare, string.Format("t2189: the way out of the door leads away from the place (dot {0:0.00})", dot));
                    ZNetScene.instance.Destroy(gate.gameObject);
                }
                WorldKeys.Set(HallsGate.TestKey(zone) + " ");
            }

            Move(p, arena + Vector3.up * 1f);
            yield return W(1f);
            Vector3 free = p.transform.position;
            // Unstick is first called on an open landing and must report that it did nothing.
            Ac(!HallsGate.Unstick(p, free), "t2189: an open landing is left alone");
            // A 4 m box on the static_solid layer, centred 1 m above the player, encloses the body
            // so it no longer stands free.
            GameObject box = new GameObject("PT_TestBlock");
            box.transform.position = free + Vector3.up;
            box.layer = LayerMask.NameToLayer("static_solid");
            box.AddComponent<BoxCollider>().size = new Vector3(4f, 4f, 4f);
            // SyncTransforms lets the physics queries in Standable and Unstick see the new box at
            // once.
            Physics.SyncTransforms();
            yield return W(0.2f);
            Ac(!Encounter.Standable(p.transform.position), "t2189: a body in a rock is not a landing");
            bool moved = HallsGate.Unstick(p, free);
            Vector3 landed = p.transform.position;
            // Passes only when Unstick reports a move, the new spot is standable, and it lies
            // within 16 m of the original landing.
            Ac(moved && Encounter.Standable(landed) && HallsRooms.Flat(landed, free) <= 16f, string.Format("t2189: moved to free ground {0:0.0} m away", HallsRooms.Flat(landed, free)));
            UnityEngine.Object.Destroy(box);
            yield return W(ArenaBumpsMax);

            HallMap map = HallMapDemo.Make(Theme.Ash, 0, 0, null, "");
            hmTestMaps.Add(map.Id);
            GameObject skel = null;
            // The finally block runs on the early yield break too, so the follower, the hall-map
            // state and god mode are always cleared.
            try
            {
                var launched = HmLaunch(map, p.GetPlayerID());
                Ac(launched.Item1, "t2198: demo launched: " + launched.Item2);
                HallMapRun run = null;
                yield return HmEnterLobby(p, map, x => { run = x; });
                if (run == null)
                {
                    Ac(false, "t2198: in the lobby");
                    yield break;
                }
                // Waits up to 90 s for the run's Door state to reach 2 before walking in; the walk
                // target is 6 m back in local -z from the entry cell.
                yield return Until(() => run.Door == 2, 90f);
                bool walked = false;
                string how = "";
                yield return HmWalk(run, run.World(run.Plan.Entry.At + new Vector3(0f, 0f, -6f)), 40f, (ok, s) => { walked = ok; how = s; }, false, false);
                Ac(walked && run.Status == 3, string.Format("t2198: into the entry cell: {0}; run {1}", how, run.Status));
                GameObject prefab = ZNetScene.instance.GetPrefab("Skeleton_Friendly");
                Ac(prefab != null, "t2198: the game's summon prefab");
                if (prefab != null)
                {
                    // The follower starts 18 m back from the lobby point and 0.6 m up, then is
                    // told to follow the player.
                    skel = UnityEngine.Object.Instantiate(prefab, run.World(HallMapPlan.Lobby + new Vector3(0f, 0.6f, -18f)), Quaternion.identity);
                    MonsterAI ai = skel.GetComponent<MonsterAI>();
                    ai.SetFollowTarget(p.gameObject);
                    Character body = skel.GetComponent<Character>();
                    yield return W(0.5f);
                    Line(string.Format("  t2198: follower placed, in the lobby {0}, door {1}", run.InLobby(body.transform.position), run.Door));
                    yield return Until(() => run.Door == 0, 20f);
                    Ac(run.Door == 0, "t2198: the great door came down behind the party");
                    yield return W(1.5f);
                    float gap = Vector3.Distance(body.transform.position, p.transform.position);
                    Ac(run.InGrid(body.transform.position) && gap < 6f, string.Format("t2198: the follower came through the shut great door to its leader ({0:0.0} m)", gap));
                    PlacedCell fight = run.Plan.Cells.First(c => c.Fight);
                    // The AI is switched off so it cannot walk back in by itself; the check then
                    // shows whether the run moved it beside its leader once the room sealed.
                    ai.enabled = false;
                    // The follower is put 16 m off the fight cell while the player is put in its
                    // centre, so sealing the room leaves the follower outside.
                    Move(body, run.World(fight.At + new Vector3(16f, 0.5f, 0f)));
                    Physics.SyncTransforms();
                    yield return W(0.2f);
                    Move(p, run.World(fight.At + Vector3.up * 0.5f));
                    yield return Until(() => run.CellState(fight.Index) == 1, 8f);
                    Ac(run.CellState(fight.Index) == 1, "t2198: the room sealed");
                    yield return W(1.5f);
                    Vector3 local = run.Local(body.transform.position);
                    float near = Vector3.Distance(body.transform.position, p.transform.position);
                    // Passes only when the follower's local position lies within the fight cell
                    // and it stands under 6 m from the player.
                    Ac(HallMapRun.InHall(local, fight) && near < 6f, string.Format("t2198: the follower behind the seal was put beside its leader (local {0:0.0}, {1:0.0} m)", local - fight.At, near));
                }
            }
            finally
            {
                if (skel != null) { ZNetScene.instance.Destroy(skel); }
                HmCleanup();
                p.SetGodMode(false);
                Line("  world1110: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
            }
        }

        // Puts a body at a place, its rigidbody too, at rest.
        static void Move(Character c, Vector3 at)
        {
            // Both the transform and the rigidbody get the new position so physics does not pull
            // the body back; zeroing velocity lets it land at rest.
            c.transform.position = at;
            Rigidbody body = c.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position = at;
                body.linearVelocity = Vector3.zero;
            }
        }

        // The Keeper and Sigrid keep their marks, records and visits when their saved keys hold
        // the id of another record or of nobody; the other record stays untouched.
        static IEnumerator WorldReload1209Step(Player p)
        {
            ErrStart();
            acBad = 0;
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);
            // Both directors are paused so they make no moves of their own while the test rewrites
            // their keys; they are unpaused at the end.
            WandererDirector.Paused = true;
            SigridDirector.Paused = true;
            string[] keys = { "pov_wand_at", "pov_wand_last", "pov_wand_serial", "pov_sig_visit", "pov_sig_wait", "pov_sig_owed", "pov_sig_serial", "pov_sig_day" };
            // Saves each listed key's current value through KeyOf so KeyBack can restore them all
            // when the step ends.
            Dictionary<string, string> kept = keys.ToDictionary(k => k, k => KeyOf(k));
            List<LootCatalog.EntryDef> injected = new List<LootCatalog.EntryDef>();
            ZDO keeper = null;
            ZDO sigrid = null;
            ZDO rock = null;
            Vector3 fw = Fw(p);
            Vector3 side = Vector3.Cross(Vector3.up, fw);
            Vector3 here = p.transform.position;
            GameObject boulder = ZNetScene.instance.GetPrefab("rock1_mountain");
            if (boulder != null)
            {
                Vector3 rockAt = here + fw * 30f;
                rockAt.y = GroundY(rockAt);
                int hash = boulder.name.GetStableHashCode();
                // A persistent boulder record gives a real, unrelated id to plant in the
                // wanderers' keys.
                rock = ZDOMan.instance.CreateNewZDO(rockAt, hash);
                rock.SetPrefab(hash);
                rock.Persistent = true;
            }
            Ac(rock != null, "a boulder record to stand for «another record»");

            Vector3 keeperAt = here - side * 8f + fw * 6f;
            keeperAt.y = GroundY(keeperAt);
            float facing = Quaternion.LookRotation(-fw).eulerAngles.y;
            // The seed is random within a small range so repeated runs make different Keepers.
            int seed = 960000 + UnityEngine.Random.Range(0, 9999);
            int level = Mathf.Max(1, EncounterWorld.PlaceLevel(keeperAt));
            // Retries Make at rising levels in steps of 10 up to 400 until it succeeds, e.g. a
            // place level of 35 tries 35, 45, and so on up to 395.
            for (int lv = level; lv <= 400 && keeper == null; lv += 10)
            {
                keeper = WandererDirector.Make(keeperAt, facing, seed, lv, new System.Random(seed));
            }
            if (keeper == null)
            {
                // Where every level failed, the WandTestUniques with an item prefab that the
                // catalog lacks are added as global uniques and Make is tried once more; the added
                // entries are removed at the end.
                LootCatalog.Ensure();
                foreach (string uid in WandTestUniques)
                {
                    if (!LootCatalog.Uniques.Exists(u => u.Id == uid) && LootDrops.ItemPrefab(uid) != null)
                    {
                        LootCatalog.EntryDef added = new LootCatalog.EntryDef { Id = uid, Weight = 10f, MinLevel = 0, Sources = new[] { "global" } };
                        LootCatalog.Uniques.Add(added);
                        injected.Add(added);
                    }
                }
                keeper = WandererDirector.Make(keeperAt, facing, seed, level, new System.Random(seed));
            }
            Ac(keeper != null, "the Keeper made near the player");

            Vector3 sigridAt = here + side * 8f + fw * 6f;
            sigridAt.y = GroundY(sigridAt);
            // A failure in ArriveHere is logged and leaves sigrid null, so the Sigrid checks are
            // skipped rather than the step stopping.
            try
            {
                sigrid = SigridDirector.ArriveHere(sigridAt, Quaternion.LookRotation(-fw).eulerAngles.y);
            }
            catch (Exception e)
            {
                Line("  ! Sigrid: " + e.Message);
            }
            Ac(sigrid != null, "Sigrid's visit made near the player");
            yield return W(3f);

            List<(string what, ZDOID bad)> bads = new List<(string what, ZDOID bad)>();
            if (rock != null) { bads.Add(("the id of another record (a boulder)", rock.m_uid)); }
            // Each director is checked against two bad ids: the boulder's id when it exists, then
            // an id that belongs to no record.
            bads.Add(("an id of nobody", new ZDOID(424242L, 7u)));
            foreach (var (what, bad) in bads)
            {
                if (keeper != null && StillThere(keeper))
                {
                    Vector3 pos = keeper.GetPosition();
                    // The key is set to the bad id again before each call, because Follow may
                    // rewrite the key with this session's id, which would hide the case.
                    SetKeeperKey(bad);
                    WandererDirector.Follow();
                    WandererDirector.Active act = WandererDirector.Read();
                    // Passes when the active record is the Keeper's and its saved position lies
                    // within 1 m of his, measured in the horizontal plane.
                    Ac(act != null && act.Zdo == keeper.m_uid && Utils.DistanceXZ(act.Pos, pos) <= 1f,
                        string.Format("Keeper, key with {0}: the mark stays on him ({1} m) and the key takes this session's id ({2} = {3})",
                            what, act != null ? Utils.DistanceXZ(act.Pos, pos).ToString("0.0") : "-", act?.Zdo, keeper.m_uid));
                    SetKeeperKey(bad);
                    WandererDirector.Active again = WandererDirector.Read();
                    // Audit gets a freshly read active state; the Keeper's record must still exist
                    // afterward.
                    WandererDirector.Audit(ref again);
                    Ac(StillThere(keeper), "Keeper, key with " + what + ": the audit keeps him (not «a second wanderer»)");
                    SetKeeperKey(bad);
                    Ac(WandererDirector.RecordOf(WandererDirector.Read()) == keeper, "Keeper, key with " + what + ": his record is found by its id - the tick does not move him on");
                }
                if (sigrid != null && StillThere(sigrid))
                {
                    Vector3 pos = sigrid.GetPosition();
                    SetSigridKey(bad);
                    SigridDirector.Follow();
                    SigridDirector.Visit visit = SigridDirector.Read();
                    Ac(visit != null && visit.Zdo == sigrid.m_uid && Utils.DistanceXZ(visit.Pos, pos) <= 1f, "Sigrid, key with " + what + ": the mark stays on her (" + (visit != null ? Utils.DistanceXZ(visit.Pos, pos).ToString("0.0") : "-") + " m) and the key takes this session's id");
                    SetSigridKey(bad);
                    // SweepNow and then Step each start from the bad key and must leave Sigrid's
                    // record and her visit in place.
                    SigridDirector.SweepNow();
                    Ac(StillThere(sigrid), "Sigrid, key with " + what + ": the sweep keeps her stall");
                    SetSigridKey(bad);
                    SigridDirector.Step();
                    Ac(StillThere(sigrid) && SigridDirector.Read() != null, "Sigrid, key with " + what + ": her visit goes on (not ended as «record gone»)");
                }
                if (rock != null)
                {
                    Ac(StillThere(rock), "key with " + what + ": the boulder is untouched");
                }
            }

            foreach (ZDO made in new[] { keeper, sigrid, rock })
            {
                // Only records still valid are destroyed, so a record already gone is skipped.
                if (made != null && made.IsValid()) { EncounterWorld.Destroy(made); }
            }
            foreach (LootCatalog.EntryDef def in injected) { LootCatalog.Uniques.Remove(def); }
            foreach (KeyValuePair<string, string> kv in kept) { KeyBack(kv.Key, kv.Value); }
            yield return W(1.5f);
            Clear(p);
            WandererDirector.Paused = false;
            SigridDirector.Paused = false;
            Line("worldreload1209: " + (acBad == 0 ? "PASS" : "FAIL " + acBad));
        }

        // The weapons to hold for a gem, from what its text names; null where it names none.
        // A shield's gem takes a sword too unless it says the hand stays empty.
        static string[] GearFor(GemDef d)
        {
            // A null Weapons text counts as empty and gives null; matching is on lower-cased
            // substrings.
            string w = (d.Weapons ?? "").ToLowerInvariant();
            // Order matters: longer names come before the shorter ones inside them, so "crossbow"
            // never reaches "bow" and "pickaxe" or "two-handed axe" never reach "axe".
            if (w.Contains("two-handed axe") || w.Contains("paired")) { return new[] { "Battleaxe" }; }
            if (w.Contains("pickaxe")) { return new[] { "PickaxeIron" }; }
            if (w.Contains("crossbow")) { return new[] { "CrossbowArbalest" }; }
            if (w.Contains("bomb")) { return new[] { AuditBomb }; }
            if (w.Contains("sceptre") || w.Contains("scepter")) { return new[] { "PT_SceptrePious" }; }
            if (w.Contains("torch")) { return new[] { "Torch" }; }
            // "knive" also matches "knives".
            if (w.Contains("knive") || w.Contains("knife")) { return new[] { "KnifeCopper" }; }
            if (w.Contains("shield"))
            {
                // alone only where the gem says the hand stays empty
                if (!w.Contains("no other weapon") && !w.Contains("empty hand")) { return new[] { "ShieldBronzeBuckler", "SwordIron" }; }
                return new[] { "ShieldBronzeBuckler" };
            }
            // Reached only when none of the more specific names above matched, so a shield gem
            // never falls through to the axe or sword weapons.
            if (w.Contains("axe")) { return new[] { "AxeBronze" }; }
            if (w.Contains("sword")) { return new[] { "SwordIron" }; }
            if (w.Contains("club")) { return new[] { "MaceIron" }; }
            if (w.Contains("polearm")) { return new[] { "AtgeirIron" }; }
            if (w.Contains("spear")) { return new[] { "SpearBronze" }; }
            if (w.Contains("fist")) { return new[] { "FistFenrirClaw" }; }
            if (w.Contains("bow")) { return new[] { "BowFineWood" }; }
            if (w.Contains("melee")) { return new[] { "SwordIron" }; }   // a sword stands in
            if (w.Contains("stave") || w.Contains("staff")) { return new[] { "StaffFireball" }; }
            return null;   // not a weapon gem at all
        }

        // The item data of a prefab by name, or null.
        static ItemDrop.ItemData PrefabItem(string name)
        {
            // Each step tolerates null, so a missing database, prefab or ItemDrop gives null.
            return ObjectDB.instance?.GetItemPrefab(name)?.GetComponent<ItemDrop>()?.m_itemData;
        }

        // The longest attack range over the given weapons (the secondary attack where asked and
        // it has one), capped at 2.6 m; 2.6 where none has a range.
        static float MeleeRange(string[] gear, bool alt)
        {
            float r = 0f;
            foreach (string n in gear)
            {
                ItemDrop.ItemData.SharedData s = PrefabItem(n)?.m_shared;
                // The secondary attack is used only when asked for and its range is above zero;
                // otherwise the primary attack is read, and unknown prefabs add nothing.
                Attack a = s == null ? null : (alt && s.m_secondaryAttack != null && s.m_secondaryAttack.m_attackRange > 0 ? s.m_secondaryAttack : s.m_attack);
                if (a != null && a.m_attackRange > r) { r = a.m_attackRange; }
            }
            // For example, ranges of 3.1 m give 2.6, 2.2 m gives 2.2, and no range at all gives
            // 2.6.
            return r > 0f ? Mathf.Min(2.6f, r) : 2.6f;
        }

        // The first prefab a spell gem may cast from: the tools it names, then the typed staves.
        static string CasterFor(GemDef d)
        {
            List<string> names = new List<string>();
            // Tools named by the gem come first in their own order; any without a toolPrefab entry
            // is skipped.
            foreach (Subject t in d.CastWith)
            {
                string n;
                if (toolPrefab.TryGetValue(t, out n)) { names.Add(n); }
            }
            names.AddRange(typedStaves);
            foreach (string n in names)
            {
                ItemDrop.ItemData item = PrefabItem(n);
                // The first name whose item exists and which MayCast accepts wins; null when none
                // is accepted.
                if (item != null && PassiveTree.Gems.SpellGems.MayCast(d, item)) { return n; }
            }
            return null;
        }

        // Is anything solid other than a character or the terrain within 3 m of here?
        static bool Blocked(Vector3 at)
        {
            // Trigger colliders are ignored and only layers in auditSolid are tested.
            foreach (Collider c in Physics.OverlapSphere(at, 3f, auditSolid, QueryTriggerInteraction.Ignore))
            {
                if (c == null) { continue; }
                // the ground itself is not a wall, nor is a body
                if (c.GetComponentInParent<Character>() == null && c.GetComponentInParent<Heightmap>() == null) { return true; }
            }
            return false;
        }

        // The camera's ground for a spell audit: a flat, dry, open Meadows patch 30 to 200 m off
        // the player, facing away from the start. Where there is none, the player stays put.
        static IEnumerator AuditSpot(Player p)
        {
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null) { yield break; }
            Vector3 start = p.transform.position;
            Vector3 heading = p.transform.forward; heading.y = 0f;
            // A heading that is nearly vertical has no usable flat part, so world forward is used
            // instead.
            heading = heading.sqrMagnitude > 0.01f ? heading.normalized : Vector3.forward;
            float water = zs.m_waterLevel;
            // Each radius is tried in all twelve directions before the next radius, so the nearest
            // fitting patch is chosen.
            float[] radii = { 30f, 50f, 70f, 90f, 110f, 130f, 160f, 200f };
            foreach (float dist in radii)
            {
                for (int k = 0; k < 12; k++)
                {
                    // Directions step by 30 degrees starting from the heading, so k = 0 looks
                    // straight ahead and the player then faces dir, away from the start.
                    Vector3 dir = Quaternion.AngleAxis(30f * k, Vector3.up) * heading;
                    Vector3 ahead = Vector3.Cross(Vector3.up, dir);
                    Vector3 cand = start + dir * dist;
                    // flat ground: the heights along and across the spot, all above water and in the Meadows
                    float lo = float.MaxValue, hi = float.MinValue;
                    bool flat = true;
                    // Samples a grid of 25 points from 4 m behind to 12 m ahead along dir and from
                    // 6 m to one side to 6 m to the other along ahead; the break leaves only the
                    // inner loop, and the outer condition on flat then stops the rest.
                    for (int df = -1; df <= 3 && flat; df++)
                    for (int across = -2; across <= 2; across++)
                    {
                        Vector3 at = cand + dir * (df * 4f) + ahead * (across * 3f);
                        float h;
                        // Where the loaded ground gives no height, the world generator's height is
                        // used; with no generator the spot fails.
                        if (!zs.GetGroundHeight(at, out h)) { WorldGenerator g = WorldGenerator.instance; if (g == null) { flat = false; break; } h = g.GetHeight(at.x, at.z); }
                        // Every point must sit at least 1 m above water level and, when a
                        // generator exists, in the Meadows.
                        if (h < water + 1f || (WorldGenerator.instance != null && WorldGenerator.instance.GetBiome(at) != Heightmap.Biome.Meadows)) { flat = false; break; }
                        lo = Mathf.Min(lo, h); hi = Mathf.Max(hi, h);
                    }
                    // A patch whose highest and lowest samples differ by more than 1.6 m is
                    // rejected.
                    if (!flat || hi - lo > 1.6f) { continue; }
                    // Three points 1.5 m up, at the spot and 4 m and 8 m further along dir, must
                    // be clear of solid objects.
                    if (Blocked(cand + Vector3.up * 1.5f) || Blocked(cand + dir * 4f + Vector3.up * 1.5f) || Blocked(cand + dir * 8f + Vector3.up * 1.5f)) { continue; }
                    Vector3 ground = cand; ground.y = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(ground.x, ground.z) : ground.y;
                    Move(p, ground + Vector3.up * 1.5f);
                    p.transform.rotation = Quaternion.LookRotation(dir);
                    p.SetLookDir(dir);
                    // After three seconds the real ground has had time to load; a body more than
                    // 0.6 m off it is dropped to 0.1 m above it.
                    yield return W(3f);
                    float gy;
                    if (zs.GetGroundHeight(p.transform.position, out gy) && Mathf.Abs(p.transform.position.y - gy) > 0.6f)
                    { Move(p, new Vector3(p.transform.position.x, gy + 0.1f, p.transform.position.z)); }
                    Line(string.Format("  audit ground: {0:0} m off, flat within {1:0.0} m", dist, hi - lo));
                    yield break;
                }
            }
            // Reached only when no radius and direction passed, leaving the player where the step
            // started.
            Line("  ! audit ground: no flat patch within 200 m, filmed where the open ground is");
        }

        // Ammunition for a ranged gem's probe, and the stack size a bomb is thrown from.
        static void Ammo(Player p, string weapon)
        {
            // Only the bow and the crossbow get ammunition; any other weapon gets none.
            string ammo = weapon == "BowFineWood" ? "ArrowWood" : weapon == "CrossbowArbalest" ? "BoltBone" : null;
            if (ammo != null)
            {
                ItemDrop.ItemData a = Give(p, ammo);
                // The ammunition stack is set to 100 and equipped so the probe does not run dry.
                if (a != null) { a.m_stack = 100; p.EquipItem(a); }
            }
            if (weapon == AuditBomb)   // a bomb stack of at least 20
            {
                foreach (ItemDrop.ItemData i in p.GetInventory().GetAllItems())
                {
                    // Raises every matching bomb stack to at least 20, e.g. 5 becomes 20 and 30
                    // stays 30.
                    if (i.m_dropPrefab != null && i.m_dropPrefab.name == weapon) { i.m_stack = Mathf.Max(i.m_stack, 20); }
                }
            }
        }
    }
}
