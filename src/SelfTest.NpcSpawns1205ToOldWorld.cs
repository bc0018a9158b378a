/*
 * Two coroutine test steps drive live game objects and report through SelfTest.Line and
 * SelfTest.Ac, with acBad counting failed checks. NpcSpawns1205Step pauses both directors and
 * snapshots eight world keys. It probes a coast point, spawns a boulder, then creates the three
 * NPC kinds beside the player and checks each one stands, recovers from being sunk and leaves the
 * boulder. It then checks that an orphan Gambler pin is removed and undoes everything it made
 * before unpausing. OldWorldStep only logs landmark counts, world keys, the nearest monolith and
 * how the tree update prompt and TreeGeneration's Update treat a character with allocated points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PassiveTree.Encounters;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    private static System.Collections.IEnumerator NpcSpawns1205Step(Player p)
    {
        // acBad is reset here and read in the final summary, so the PASS/FAIL line counts only
        // failures from this step.
        SelfTest.ErrStart();
        acBad = 0; Clear(p);
        p.SetGodMode(true);
        yield return ToArena(p);
        // Both directors stay paused until the very last lines of the step, which set Paused back
        // to false after cleanup.
        WandererDirector.Paused = true; SigridDirector.Paused = true;
        string[] keys = { "pov_wand_at", "pov_wand_last", "pov_wand_serial", "pov_sig_visit", "pov_sig_wait", "pov_sig_owed", "pov_sig_serial", "pov_sig_day" };
        // Each key's current value is captured through KeyOf and written back with KeyBack during
        // cleanup, so these world keys end the test as they began.
        Dictionary<string, string> saved = keys.ToDictionary(k => k, KeyOf);
        List<ZDOID> made = new();
        List<LootCatalog.EntryDef> addedUniques = new();
        ZDO shapeZdo = null;
        // crossDir1205 is horizontal and perpendicular to the player's facing, giving the sideways
        // axis used to spread the three NPCs apart.
        var fw1205 = Fw(p); var crossDir1205 = Vector3.Cross(Vector3.up, fw1205);
        Vector3 origin1205 = p.transform.position;

        WorldGenerator wg1205 = WorldGenerator.instance;
        float low1205 = ZoneSystem.instance.m_waterLevel;
        // A fixed seed makes the coast search visit the same sample points on every run.
        var rnd1205 = new System.Random(1205);
        Vector3? water1205 = null;
        // Up to 200000 random points in a square of ±9000 m on each axis are tried, and the loop
        // stops at the first one that qualifies.
        for (int i1205 = 0; i1205 < 200000 && water1205 == null; i1205++)
        {
            Vector3 g = new((float)(rnd1205.NextDouble() * 2 - 1) * 9000f, 0f, (float)(rnd1205.NextDouble() * 2 - 1) * 9000f);
            var biome1205 = wg1205.GetBiome(g);
            if (biome1205 == Heightmap.Biome.None || biome1205 == Heightmap.Biome.Ocean) continue;
            // A point qualifies only when the generator height is at least 1.5 m above water while
            // the built terrain lies more than 0.5 m below it. With water at 30 m, generator 32 m
            // and terrain 29 m pass, but terrain 29.6 m does not.
            if (wg1205.GetHeight(g.x, g.z) < low1205 + 1.5f) continue;
            if (Encounter.TerrainHeight(g.x, g.z) >= low1205 - 0.5f) continue;
            water1205 = g;
        }
        if (water1205 == null) SelfTest.Line("  no coast found where the generator's height and the built terrain disagree - skipped");
        else
        {
            Vector3 w1205 = water1205.Value;
            // The check passes when Land refuses this point, so a spot the generator calls dry but
            // the terrain puts underwater gets no NPC.
            bool got = EncounterWorld.Land(w1205, 0.5f, 99f, out float _);
            SelfTest.Ac(!got, $"a coast point ({w1205.x:0},{w1205.z:0}): generator {wg1205.GetHeight(w1205.x, w1205.z):0.0} m, built terrain {Encounter.TerrainHeight(w1205.x, w1205.z):0.0} m (water {low1205:0.0}) - no NPC is placed there ({got})");
        }

        Vector3 shapeAt = origin1205 + fw1205 * 26f; shapeAt.y = groundY(shapeAt);
        GameObject model1205 = ZNetScene.instance.GetPrefab("rock1_mountain");
        SelfTest.Ac(model1205 != null, "a mountain boulder prefab");
        if (model1205 != null)
        {
            // A new ZDO carrying the prefab's stable name hash is what ZNetScene turns into a
            // boulder instance. Persistent keeps the record in the world until the cleanup
            // destroys it.
            int hash1205 = model1205.name.GetStableHashCode();
            shapeZdo = ZDOMan.instance.CreateNewZDO(shapeAt, hash1205);
            shapeZdo.SetPrefab(hash1205);
            shapeZdo.Persistent = true;
            GameObject bodyA = null;
            // Polls for the instance every 0.25 s, giving up after 24 tries (about 6 s).
            for (float t = 0f; t < 6f && bodyA == null; t += 0.25f)
            {
                bodyA = ZNetScene.instance.FindInstance(shapeZdo)?.gameObject;
                yield return SelfTest.W(0.25f);
            }

            yield return SelfTest.W(0.5f);
            // Inside must report true at the boulder's centre and false at a clear point 8 m
            // behind the player, so the footing test can tell blocked ground from open ground.
            bool inG = NpcFooting.Inside(shapeAt, null, out string gw);
            Vector3 clearG = origin1205 - fw1205 * 8f; clearG.y = groundY(clearG);
            bool inC = NpcFooting.Inside(clearG, null, out string cw);
            SelfTest.Ac(bodyA != null && inG && !inC, $"a body at the boulder's centre is inside ({inG}: {gw}), one in the open is not ({inC}{(inC ? ": " + cw : "")})");
            bodyA = null;
        }

        string[] labels = { "Keeper", "Sigrid", "Ragn" };
        for (int n = 0; n < labels.Length; n++)
        {
            string label = labels[n];
            // (n - 1) gives offsets -1, 0 and +1 times GbClear along crossDir1205, so Keeper,
            // Sigrid and Ragn stand in a row 6 m ahead of the player.
            Vector3 at = origin1205 + crossDir1205 * (n - 1) * GbClear + fw1205 * 6f;
            at.y = groundY(at);
            // The yaw points along -fw1205, turning each NPC to face back toward the player.
            float rot = Quaternion.LookRotation(-fw1205).eulerAngles.y;
            GameObject body = null;
            ZNetView zno = null;
            NpcFooting footing = null;
            Func<string> idOf = null;
            Vector3 shaped = Vector3.zero;

            if (label == "Keeper")
            {
                int keeperSeed = 950000 + UnityEngine.Random.Range(0, 9999);
                int keeperLevel = Mathf.Max(1, EncounterWorld.PlaceLevel(at));
                ZDO zdo = null;
                // Tries keeperLevel, then every tenth level above it up to 400, until Make returns
                // a ZDO. Starting at level 3, the tries are 3, 13, 23 … 393.
                for (int lv = keeperLevel; lv <= 400 && zdo == null; lv += 10)
                    zdo = WandererDirector.Make(at, rot, keeperSeed, lv, new System.Random(keeperSeed));
                // When every level fails, each test unique that is missing from the catalog but
                // has an item prefab is added. Each one is recorded in addedUniques so cleanup can
                // remove it, and Make is retried once at the original level.
                if (zdo == null)
                {
                    LootCatalog.Ensure();
                    foreach (string uid in WandTestUniques)
                    {
                        if (LootCatalog.Uniques.Exists(u => u.Id == uid)) continue;
                        if (LootDrops.ItemPrefab(uid) == null) continue;
                        var add = new LootCatalog.EntryDef { Id = uid, Weight = 10f, MinLevel = 0, Sources = new[] { "global" } };
                        LootCatalog.Uniques.Add(add);
                        addedUniques.Add(add);
                    }
                    zdo = WandererDirector.Make(at, rot, keeperSeed, keeperLevel, new System.Random(keeperSeed));
                }

                if (zdo != null)
                {
                    made.Add(zdo.m_uid);
                    ZDOID wid = zdo.m_uid;
                    for (float t = 0f; t < 6f && body == null; t += 0.25f)
                    {
                        // Matches the spawned body by comparing each Wanderer's ZDO id with the id
                        // returned by Make, skipping any without a valid ZNetView or ZDO.
                        body = Wanderer.All.FirstOrDefault(x => x.GetComponent<ZNetView>() != null && x.GetComponent<ZNetView>().GetZDO() != null && x.GetComponent<ZNetView>().GetZDO().m_uid == wid)?.gameObject;
                        yield return SelfTest.W(0.25f);
                    }
                    // idOf is read later for Stands and the pin lookup, so each NPC kind supplies
                    // its own way to get its current id.
                    idOf = () => WandererDirector.Read()?.Id;
                }
            }
            else if (label == "Sigrid")
            {
                ZDO zdo = null;
                // A throw is logged instead of rethrown, so the Ragn stall and the later checks
                // still run.
                try { zdo = SigridDirector.ArriveHere(at, rot); }
                catch (Exception e1205) { SelfTest.Line("  ! Sigrid: " + e1205.Message); }
                if (zdo != null)
                {
                    made.Add(zdo.m_uid);
                    ZDOID wid = zdo.m_uid;
                    for (float t = 0f; t < 6f && body == null; t += 0.25f)
                    {
                        body = Sigrid.All.FirstOrDefault(x => x.GetComponent<ZNetView>() != null && x.GetComponent<ZNetView>().GetZDO() != null && x.GetComponent<ZNetView>().GetZDO().m_uid == wid)?.gameObject;
                        yield return SelfTest.W(0.25f);
                    }
                    idOf = () => SigridDirector.Read()?.Id;
                }
            }
            else
            {
                var stall1205 = RagnStall.SpawnAt(at, rot);
                if (stall1205 != null)
                {
                    body = stall1205.gameObject;
                    made.Add(stall1205.Zid);
                    RagnStall captured = stall1205;
                    // The lambda's null test uses Unity's overloaded equality, so it yields null
                    // once the stall has been destroyed.
                    idOf = () => captured != null ? captured.Id : null;
                }
            }

            if (body != null) { zno = body.GetComponent<ZNetView>(); footing = body.GetComponent<NpcFooting>(); }
            SelfTest.Ac(body != null && zno != null && zno.IsValid() && footing != null, $"{label}: made at {at.x:0},{at.z:0}, its body is in the world with its footing");
            // The failed check above has already been counted; the remaining checks need a body
            // and footing, so this label is skipped.
            if (body == null || footing == null) continue;

            // Waits up to 8 s for the footing to settle, then a further 1.5 s before checking the
            // first stance.
            for (float t = 0f; t < 8f && !footing.Settled; t += 0.25f) yield return SelfTest.W(0.25f);
            yield return SelfTest.W(1.5f);
            SelfTest.Stands($"{label} on open ground", body, zno, footing, idOf(), at);
            // Both the transform and the ZDO record are moved 3 m down before Recheck, so the
            // recovery check covers the object and its networked position.
            shaped = body.transform.position - Vector3.up * 3f;
            body.transform.position = shaped;
            zno.GetZDO().SetPosition(shaped);
            footing.Recheck();
            // Stops waiting once the body is no more than 0.35 m below the ground, or after 4 s.
            for (float t = 0f; t < 4f && body.transform.position.y < groundY(shaped) - 0.35f; t += 0.25f) yield return SelfTest.W(0.25f);
            float shouldGround = groundY(body.transform.position);
            SelfTest.Ac(Mathf.Abs(body.transform.position.y - shouldGround) < 0.35f && Mathf.Abs(zno.GetZDO().GetPosition().y - shouldGround) < 0.35f, $"{label}: pushed 3 m under the ground - back on it (body {body.transform.position.y:0.00}, record {zno.GetZDO().GetPosition().y:0.00}, ground {shouldGround:0.00})");
            if (shapeZdo != null)
            {
                // The body is dropped on the boulder's centre, and the wait ends once it has moved
                // 0.5 m sideways or after 20 s. The check then needs more than 1 m of movement and
                // a settled footing.
                Vector3 insideShape = shapeAt;
                body.transform.position = insideShape;
                zno.GetZDO().SetPosition(insideShape);
                footing.Recheck();
                for (float t = 0f; t < 20f && Utils.DistanceXZ(body.transform.position, insideShape) < 0.5f; t += 0.25f) yield return SelfTest.W(0.25f);
                for (float t = 0f; t < 8f && !footing.Settled; t += 0.25f) yield return SelfTest.W(0.25f);
                float moved = Utils.DistanceXZ(body.transform.position, insideShape);
                SelfTest.Ac(moved > 1f && footing.Settled, $"{label}: put inside the boulder - moved {moved:0.0} m out of it ({(footing.Settled ? "a good spot" : "still bad: " + footing.Bad)})");

                // Waits up to 10 s for the pin under this NPC's id to lie within 1.5 m of the
                // body. When there is no id, the lookup uses an empty id.
                for (float t = 0f; t < 10f && !(PassiveTree.Encounters.Pins.Where(idOf?.Invoke() ?? "", out var kp) && Utils.DistanceXZ(kp, body.transform.position) < 1.5f); t += 0.5f) yield return SelfTest.W(0.5f);
                SelfTest.Stands($"{label} out of the boulder", body, zno, footing, idOf?.Invoke(), body.transform.position);
            }
        }

        foreach (RagnStall s in RagnStall.All.ToArray())
            if (s != null && made.Contains(s.Zid)) { s.GetComponent<ZNetView>().ClaimOwnership(); ZNetScene.instance.Destroy(s.gameObject); }
        yield return SelfTest.W(0.5f);

        // A random id keeps the test pin from matching any stall that really exists.
        string rid1205 = "ragn-test-" + UnityEngine.Random.Range(0, 99999).ToString();
        Vector3 rp1205 = origin1205 + fw1205 * 4f;
        PassiveTree.Encounters.Pins.Note(PassiveTree.Encounters.Pins.Kind.Gambler, rid1205, rp1205, 1e9f, RagnStall.Name);
        bool noted = PassiveTree.Encounters.Pins.Has(rid1205, out _);
        // The check needs the pin to vanish within 16 s and GhostsTaken to rise above this
        // baseline, showing that NpcFooting removed it.
        int ghosts0 = NpcFooting.GhostsTaken;
        for (float t = 0f; t < 16f && PassiveTree.Encounters.Pins.Has(rid1205, out _); t += 0.5f) yield return SelfTest.W(0.5f);
        SelfTest.Ac(noted && !PassiveTree.Encounters.Pins.Has(rid1205, out _) && NpcFooting.GhostsTaken > ghosts0, $"a Ragn mark where no stall stands goes once the player is there (noted {noted}, gone {!PassiveTree.Encounters.Pins.Has(rid1205, out _)})");
        PassiveTree.Encounters.Pins.Note(PassiveTree.Encounters.Pins.Kind.Gambler, rid1205, rp1205, 0f, "", false, true);

        // Cleanup removes the spawned NPC records, then the boulder, then the test uniques, and
        // last restores the saved world keys.
        foreach (ZDOID wid in made) EncounterWorld.Destroy(ZDOMan.instance.GetZDO(wid));
        if (shapeZdo != null && shapeZdo.IsValid()) EncounterWorld.Destroy(shapeZdo);
        foreach (LootCatalog.EntryDef u in addedUniques) LootCatalog.Uniques.Remove(u);
        foreach (var kv in saved) KeyBack(kv.Key, kv.Value);
        yield return SelfTest.W(1.5f);
        Clear(p);
        WandererDirector.Paused = false; SigridDirector.Paused = false;
        SelfTest.Line("npcspawns1205: " + (acBad == 0 ? "PASS" : "FAIL " + acBad));
    }

    private static System.Collections.IEnumerator OldWorldStep(Player p)
    {
        ZoneSystem zs = ZoneSystem.instance;
        SelfTest.Line($"  at start: monoliths {Zdos("PT_RuneMonolith")}, azurite veins {Zdos("PT_AzuriteVein")}, warden altars {Zdos("PT_WardenAltar")}, points per monolith {Plugin.PointsPerMonolith.Value}, monolith count setting {Plugin.MonolithCount.Value}");
        // WaitForSeconds runs on scaled game time, unlike the realtime waits used later around the
        // tree window.
        yield return new WaitForSeconds(40f);
        SelfTest.Line($"  after 40 s: monoliths {Zdos("PT_RuneMonolith")} (expected <= 30), azurite veins {Zdos("PT_AzuriteVein")}, warden altars {Zdos("PT_WardenAltar")}");
        SelfTest.Line("  world keys: " + string.Join(AgComma, WorldKeys.Lines().Where(k => k.StartsWith("pov_azurite") || k.StartsWith("pov_warden") || k.StartsWith("pov_blight") || k.StartsWith("pov_mono")).Take(12).ToArray()));

        // Picks the loaded monolith instance nearest the player; if none is loaded, the detail
        // line is skipped.
        ZNetView near = UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).Where(v => v != null && Utils.GetPrefabName(v.gameObject) == "PT_RuneMonolith").OrderBy(v => (v.transform.position - p.transform.position).magnitude).FirstOrDefault();
        if (near != null)
        {
            SelfTest.Line($"  nearest loaded monolith: {(near.transform.position - p.transform.position).magnitude:0} m, renderers {near.GetComponentsInChildren<Renderer>().Length}, children {string.Join(",", near.transform.Cast<Transform>().Select(t => t.name).Take(6).ToArray())}");
        }

        // p and prog are re-read from the local player and current progress, and the line below
        // logs whether they match.
        bool sameAsLocal = p == Player.m_localPlayer;
        p = Player.m_localPlayer;
        Progress prog = Progress.Current;
        SelfTest.Line($"  mark before: {At()}, player same as local {sameAsLocal}, progress owner same {Progress.Peek(p) == prog}");
        // The pt.treeGeneration entry is removed before allocating, and the Needs value logged
        // below reports on the character without it.
        p.m_customData.Remove("pt.treeGeneration");
        // Allocates the first allocatable node, up to 20 times, and stops early when points run
        // out, nothing can be allocated or Allocate fails.
        for (int k = 0; k < 20 && prog.AvailablePoints > 0; k++)
        { var id = Tree.Nodes.Keys.FirstOrDefault(prog.CanAllocate); if (id == null || !prog.Allocate(id)) break; }
        SelfTest.Line($"  mark after allocating: {At()}");
        int count = prog.Allocated.Count;
        // The chosen path key is kept so the result after Update can be compared against it.
        string chosenKey = TreePaths.Chosen?.Key;
        SelfTest.Line($"  character: allocated {count}, path {chosenKey ?? AgNone}, needs the update window {TreeGeneration.Needs(p, prog)}");
        var w = TreeWindow.Instance;
        if (w != null)
        {
            // Any open tree window or popup is closed first, so Open starts from a closed state.
            if (TreeWindow.IsOpen) w.Toggle();
            if (UnifiedPopup.IsVisible()) UnifiedPopup.Pop();
            w.Open();
            // WaitForSecondsRealtime ignores time scale, so this wait still ends if the open
            // window has paused game time.
            yield return new WaitForSecondsRealtime(1.5f);
            SelfTest.Line($"  tree key: window open {TreeWindow.IsOpen}, update question shown {w.TestGenerationPromptShown} (expected True, True)");
            yield return SelfTest.Shot("tree-update-prompt", ArenaBumpsMax);
            // TreeGeneration's Update is found by reflection, whether public or not, and the call
            // is skipped when no such method exists.
            typeof(TreeGeneration).GetMethod("Update", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)?.Invoke(null, new object[] { p, prog });
            yield return new WaitForSecondsRealtime(0.5f);
            SelfTest.Line($"  after Update tree: allocated {prog.Allocated.Count} (expected 1), path {TreePaths.Chosen?.Key ?? AgNone} (expected {chosenKey}), points {prog.AvailablePoints}, needs again {TreeGeneration.Needs(p, prog)}");
            if (TreeWindow.IsOpen) w.Toggle();
        }
    }
}
