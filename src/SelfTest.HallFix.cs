/*
 * Scripted in-game checks for the hall maps, run as Unity coroutines. HallFix walks one hall map
 * run from launch to teardown: profile-save batching, faction marks on hall creatures, the blade
 * leash, damage to built pieces, the boss, the altar's class offer, the exit portal, and the reuse
 * of the halls for a second map. Run splits a selector string and starts only the named sub-tests
 * in a fixed order. Both reset acBad and bracket their work with ErrStart and ErrStop, so the
 * closing line reports the failed checks and the errors logged in between.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using PassiveTree.Encounters;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Encounters.Halls;
using Splatform;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        static IEnumerator HallFix(Player p)
        {
            // acBad is zeroed here so the closing line counts only this test's failed checks.
            ErrStart();
            acBad = 0;
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);
            HmPurgeMine(p);

            Stopwatch sw = Stopwatch.StartNew();
            Game.instance.SavePlayerProfile(false, false);
            sw.Stop();
            Line(string.Format("  info one profile save: {0:0} ms on the main thread (it was two per room laid)", sw.Elapsed.TotalMilliseconds));
            // Saves are switched on so that ProfileSaves can be counted; Run switches them off for
            // its own sub-tests.
            HallMapClient.NoSave = false;
            int saves = HallMapClient.ProfileSaves;
            // Six quick board changes must leave ProfileSaves unchanged at once and raise it by
            // exactly one after 1.5 s. With a count of N before the burst, the two checks expect N
            // and then N+1.
            for (int i = 0; i < 6; i++)
                HallMapClient.TestChange();
            Ac(HallMapClient.ProfileSaves == saves, "six board changes: no save at the click");
            yield return W(1.5f);
            Ac(HallMapClient.ProfileSaves == saves + 1, string.Format("one save after the burst: {0}", HallMapClient.ProfileSaves - saves));

            yield return LivingSteelTryBuild.Run(p, 1, s => { });
            yield return W(2f);
            // The local player is read again after each wait that may move or teleport them. The
            // teleport wait polls every 0.25 s for at most 20 s, so about 80 rounds.
            p = Player.m_localPlayer;
            for (float t = 0f; t < 20f && p.IsTeleporting(); t += 0.25f)
                yield return W(0.25f);

            // The HallsGate nearest the player is removed through its ZDO before the demo map is
            // launched.
            HallsGate gate = UnityEngine.Object.FindObjectsByType<HallsGate>(FindObjectsSortMode.None)
                .OrderBy(g => Vector3.Distance(g.transform.position, p.transform.position))
                .FirstOrDefault();
            if (gate != null)
                EncounterWorld.Destroy(gate.GetComponent<ZNetView>().GetZDO());
            HallMap map = HallMapDemo.Make(Theme.Forest, 200, 0, null, "");
            // The map id is recorded in hmTestMaps alongside the other maps this test makes.
            hmTestMaps.Add(map.Id);
            // HmLaunch returns a pair: a success flag and a message, and the message goes into the
            // check text.
            var launched = HmLaunch(map, p.GetPlayerID());
            Ac(launched.Item1, "map launched: " + launched.Item2);
            HallMapRun run = null;
            yield return HmEnterLobby(p, map, r => run = r);
            p = Player.m_localPlayer;
            // Without a lobby the test stops early, after running the same cleanup and report as
            // the normal end.
            if (run == null)
            {
                Ac(false, "no lobby");
                Subclasses.Bypass.Clear();
                Clear(p);
                Rows(Array.Empty<Mod>());
                HmPurgeMine(p);
                Line("  hallfix1106: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
                yield break;
            }
            // SweepRadius is passed here as the timeout for reaching the lobby. The next wait
            // allows 12 s for four forge blades to be alive.
            yield return Until(() => run.InLobby(p.transform.position), SweepRadius);
            yield return Until(() => ForgeHost.AliveCount == 4, 12f);

            // Spawns a prefab 8 m ahead of the player, shifted sideways by side metres along the
            // player's right.
            Character Spawn(string name, float side)
            {
                GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(name),
                    p.transform.position + p.transform.forward * 8f + p.transform.right * side, Quaternion.identity);
                return go.GetComponent<Character>();
            }

            Character grey = Spawn("Greydwarf", -1.5f);
            Character skel = Spawn("Skeleton", 1.5f);
            yield return W(0.3f);
            Ac(BaseAI.IsEnemy(grey, skel), "unmarked: a greydwarf and a skeleton are enemies, as in the world");
            // Setting pt.halls.run on both ZDOs marks them as hall creatures. After that they must
            // not count each other as enemies, while both still treat the player and the first
            // blade as enemies.
            foreach (Character c in new[] { grey, skel })
                c.m_nview.GetZDO().Set("pt.halls.run", "test");
            Ac(!BaseAI.IsEnemy(grey, skel) && !BaseAI.IsEnemy(skel, grey), "creatures of the halls do not fight each other");
            Ac(BaseAI.IsEnemy(grey, p) && BaseAI.IsEnemy(p, skel) && BaseAI.IsEnemy(grey, ForgeHost.Slots[0].Blade),
                "they still fight the player and his living weapons");
            ZNetScene.instance.Destroy(grey.gameObject);
            ZNetScene.instance.Destroy(skel.gameObject);
            yield return W(0.3f);

            var slot = ForgeHost.Slots[0];
            float BladeDistance() => Vector3.Distance(slot.Blade.transform.position, p.transform.position);

            Character blade = slot.Blade;
            float speed = blade.m_speed, runSpeed = blade.m_runSpeed, walkSpeed = blade.m_walkSpeed;
            // With all three speeds at zero the blade cannot walk back. If it ends up within 6 m
            // of the player, it was moved there, and that must take at least 1.5 s after it was
            // placed 14 m away.
            blade.m_speed = blade.m_runSpeed = blade.m_walkSpeed = 0f;
            ForgeHost.Place(blade, p.transform.position + p.transform.forward * 14f + Vector3.up);
            yield return W(0.2f);
            float start = Time.time;
            float far = BladeDistance();
            yield return Until(() => BladeDistance() < 6f, 6f);
            Ac(BladeDistance() < 6f && Time.time - start >= 1.5f,
                string.Format("cut off at {0:0} m: back at the smith's side after {1:0.0} s", far, Time.time - start));
            // Speeds are restored before the second case. Placed 28 m away, the blade must be back
            // within 6 m in under 1.5 s.
            blade.m_speed = speed;
            blade.m_runSpeed = runSpeed;
            blade.m_walkSpeed = walkSpeed;
            ForgeHost.Place(blade, p.transform.position + p.transform.forward * 28f + Vector3.up);
            start = Time.time;
            yield return W(0.1f);
            yield return Until(() => BladeDistance() < 6f, 3f);
            Ac(BladeDistance() < 6f && Time.time - start < 1.5f,
                string.Format("left far behind: back in {0:0.0} s", Time.time - start));

            Vector3 at = p.transform.position + p.transform.forward * 3f;
            // Two identical half walls stand 3 m ahead of the player, 3 m apart. Only the first
            // gets the player as its creator.
            GameObject mine = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("wood_wall_half"), at, Quaternion.identity);
            GameObject wild = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("wood_wall_half"), at + p.transform.right * 3f, Quaternion.identity);
            mine.GetComponent<Piece>().SetCreator(p.GetPlayerID(), PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
            yield return W(0.3f);
            float mineHp = PieceHealth(mine), wildHp = PieceHealth(wild);
            foreach (GameObject o in new[] { mine, wild })
            {
                // Each wall takes 20 blunt damage at tool tier 100 from the second blade. The
                // player's wall must keep its health while the other one loses some.
                HitData hit = new HitData();
                hit.m_damage.m_blunt = 20f;
                hit.m_point = o.transform.position;
                hit.m_toolTier = 100;
                hit.SetAttacker(ForgeHost.Slots[1].Blade);
                o.GetComponent<WearNTear>().Damage(hit);
            }
            yield return W(0.4f);
            Ac(PieceHealth(mine) == mineHp && PieceHealth(wild) < wildHp,
                string.Format("a living weapon spares what a player built ({0:0} -> {1:0}), strikes the rest ({2:0} -> {3:0})",
                    mineHp, PieceHealth(mine), wildHp, PieceHealth(wild)));
            ZNetScene.instance.Destroy(mine);
            ZNetScene.instance.Destroy(wild);

            yield return HmBossToArena(run);
            p = Player.m_localPlayer;
            // Mobs of the plan's boss index are hit with a killing blow every 0.5 s while Status
            // is 3, for at most 60 s (120 rounds). The check then expects Status 4.
            for (float t = 0f; t < 60f && run.Status == 3; t += 0.5f)
            {
                foreach (Character boss in run.Mobs(run.Plan.BossIndex))
                    boss.Damage(HKill(p, boss.transform.position));
                yield return W(0.5f);
            }
            Ac(run.Status == 4, "the boss is down");
            yield return W(2f);

            HallMapProp altar = HmProps(run, HmKind.Altar).FirstOrDefault();
            long me = p.GetPlayerID();
            ClassTrees.Def forge = ClassTrees.Of("asc-forge-master");
            // The altar check needs a positive tier and an open altar for this player id before
            // any interaction.
            Ac(altar != null && run.Tier > 0 && run.AltarOpen(me), string.Format("the altar stands, the pair waits (tier {0})", run.Tier));
            if (altar != null)
            {
                // The first use takes the pair while class nodes are still spent, so no class
                // window may open. A second use must not open one either.
                altar.Interact(p, false, false);
                yield return W(2f);
                Ac(!run.AltarOpen(me) && !HallsClassWindow.IsOpen, "with class nodes taken: the pair is taken, no class window");
                altar.Interact(p, false, false);
                yield return W(1f);
                Ac(!HallsClassWindow.IsOpen, "pair taken, nodes taken: still no class window");
                // Non-start nodes of the forge tree are walked from last to first, toggling only
                // those in the current choices. Afterwards Spent must report zero.
                foreach (ClassTrees.ClassNode node in forge.Nodes.Where(n => !n.Start).Reverse().ToList())
                    if (ClassTrees.Choices(p, forge).Contains(node.Local))
                        ClassTrees.Toggle(forge, node);
                yield return W(0.3f);
                Ac(ClassTrees.Spent(forge, ClassTrees.Choices(p, forge)) == 0, "all nodes given back");
                // The same altar is used three times: link warden, forge master, then link warden
                // again. Each use must open the class window, switch Active to the chosen key and
                // close the window. The repeat checks switching back to a class already held.
                foreach (string key in new[] { "asc-link-warden", "asc-forge-master", "asc-link-warden" })
                {
                    altar.Interact(p, false, false);
                    yield return W(0.3f);
                    Ac(HallsClassWindow.IsOpen, "the pair is spent, the altar still offers a class");
                    HallsClassWindow.Instance?.TestChoose(key);
                    yield return W(0.4f);
                    Ac(Subclasses.Active?.Key == key && !HallsClassWindow.IsOpen, "class changed at the same altar: " + Subclasses.Active?.Key);
                }
            }

            GameObject wood = UnityEngine.Object.Instantiate(ObjectDB.instance.GetItemPrefab("Wood"), p.transform.position + Vector3.up, Quaternion.identity);
            // The dropped wood's ZDOID is kept, or ZDOID.None if nothing was made, so that after
            // teardown its ZDO can be checked as gone.
            ZDOID woodId = wood != null ? wood.GetComponent<ZNetView>().GetZDO().m_uid : ZDOID.None;
            yield return W(0.5f);

            bool OutOfLobby(HallMapProp x) => !run.InLobby(x.transform.position);

            // An exit counts only if it stands outside the lobby. Waits up to 12 s for one to
            // appear.
            yield return Until(() => HmProps(run, HmKind.Exit).Any(OutOfLobby), 12f);
            HallMapProp exit = HmProps(run, HmKind.Exit).FirstOrDefault(OutOfLobby);
            Ac(exit != null && run.Door == 2 && !run.Over, "the portal stands in the arena after the boss, the door is open, the halls hold");
            if (exit != null)
            {
                // The second map takes the first map's Gate so that it can later be launched into
                // the same halls.
                HallMap next = HallMapDemo.Make(Theme.Forest, 200, 0, null, "");
                next.Gate = map.Gate;
                hmTestMaps.Add(next.Id);
                exit.Interact(p, false, false);
                yield return Until(() => Player.m_localPlayer != null && run.InLobby(Player.m_localPlayer.transform.position), 20f);
                Ac(run.InLobby(Player.m_localPlayer.transform.position) && run.GridRoot != null, "the player is in the lobby, the halls still stand");
                // With the player back in the lobby, Door must reach 3 while the run is not yet
                // Closed and GridRoot remains. A launch attempted in that state must be refused.
                yield return Until(() => run.Door == 3, 10f);
                Ac(run.Door == 3 && !run.Closed && run.GridRoot != null,
                    string.Format("nobody inside, standing in the lobby does not count: the door comes down first (door {0}, closed {1})", run.Door, run.Closed));
                var refused = HmLaunch(next, Player.m_localPlayer.GetPlayerID());
                Ac(!refused.Item1, "no new map while the halls stand: " + refused.Item2);
                // After Closed, 1.5 s more is allowed before checking Door 0, a null GridRoot, no
                // mobs at index -1, LiveCount 0 and the wood's ZDO gone.
                yield return Until(() => run.Closed, 15f);
                yield return W(1.5f);
                Ac(run.Door == 0 && run.Closed && run.GridRoot == null,
                    string.Format("door shut, then the halls gone: door {0}, closed {1}, grid {2}", run.Door, run.Closed, run.GridRoot != null));
                Ac(run.Mobs(-1).Count == 0 && run.LiveCount == 0 && ZDOMan.instance.GetZDO(woodId) == null,
                    string.Format("nothing left: mobs {0}, live things {1}, the dropped wood {2}",
                        run.Mobs(-1).Count, run.LiveCount, ZDOMan.instance.GetZDO(woodId) != null ? "still there" : "gone"));
                var again = HmLaunch(next, Player.m_localPlayer.GetPlayerID());
                Ac(again.Item1, "the next map launches: " + again.Item2);
                HallMapRun now = HallMapRun.Mine;
                // now is reassigned inside the predicate so it holds the latest HallMapRun.Mine
                // once the next map's id appears. The test then waits up to 25 s for a nonzero
                // Door and expects the same run object as before.
                yield return Until(() => (now = HallMapRun.Mine) != null && now.MapId == next.Id, SweepRadius);
                yield return Until(() => now != null && now.Door != 0, 25f);
                Ac(now == run, "the same halls take the next map");
                Ac(now != null && now.MapId == next.Id && !now.Over && now.Door != 0,
                    string.Format("its halls stand and the door rises: door {0}", now?.Door));
            }

            p = Player.m_localPlayer;
            // The forge tree's save key and pt.sub.active are removed from the player's custom
            // data before the shared cleanup.
            p.m_customData.Remove(ClassTrees.SaveKey(forge.Key));
            p.m_customData.Remove("pt.sub.active");
            Subclasses.Bypass.Clear();
            Clear(p);
            Rows(Array.Empty<Mod>());
            HmPurgeMine(p);
            Line("  hallfix1106: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        static IEnumerator Run(string only, Player p)
        {
            ErrStart();
            acBad = 0;
            // only may be null and is treated as empty. Parts split on + or , and repeats collapse
            // in the set. Sub-tests always run in the order below, whatever order the string names
            // them in.
            HashSet<string> parts = new HashSet<string>((only ?? "")
                .Split(new[] { '+', ',' }, StringSplitOptions.RemoveEmptyEntries));
            // Any part starting with rs takes over: MapRestart runs alone with that part and the
            // method returns without the other setup.
            string rest = parts.FirstOrDefault(x => x.StartsWith("rs", StringComparison.Ordinal));
            if (rest != null)
            {
                yield return MapRestart(p, rest);
                Line("  hallmaps " + rest + ": " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
                yield break;
            }
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);
            p = Player.m_localPlayer;
            // Random.Range with int bounds excludes the upper one, so the prefix is "hmtest"
            // followed by a number from 10000 to 99998. Three test gates are keyed from it, all at
            // the player's position: the bare prefix (level 200, Ash), -low (level 20, Forest) and
            // -north (level 250, North).
            string prefix = "hmtest" + UnityEngine.Random.Range(10000, 99999);
            string lowKey = prefix + "-low", nKey = prefix + "-north";
            HallMapServer.TestGates[prefix] = new HallMapServer.GateInfo
                { Found = true, Level = 200, Biome = Theme.Ash, Pos = p.transform.position };
            HallMapServer.TestGates[lowKey] = new HallMapServer.GateInfo
                { Found = true, Level = 20, Biome = Theme.Forest, Pos = p.transform.position };
            HallMapServer.TestGates[nKey] = new HallMapServer.GateInfo
                { Found = true, Level = 250, Biome = Theme.North, Pos = p.transform.position };
            var hmOrig = HallMapApi.ServerLaunch;
            bool noSaveOrig = HallMapClient.NoSave;
            HallMapClient.NoSave = true;          // no profile writes during the test
            // HallMapApi.ServerLaunch and NoSave are restored in the finally block, which runs
            // when the iterator finishes or is disposed.
            try
            {
                if (parts.Contains("masks")) MapMasks();
                if (parts.Contains("shapes")) MapShapes();
                if (parts.Contains("validate")) MapValidate();
                // MapLive runs once if any of txn, pack, runes or reopen is named, and gets a
                // predicate to test which of them were asked for.
                if (parts.Contains("txn") || parts.Contains("pack") || parts.Contains("runes") || parts.Contains("reopen"))
                    yield return MapLive(p, prefix, x => parts.Contains(x));
                // Later steps read Player.m_localPlayer afresh instead of p, since earlier steps
                // may have replaced the player. Each step gets its own gate key derived from the
                // prefix.
                if (parts.Contains("levels")) yield return MapLevels(Player.m_localPlayer, lowKey, nKey);
                if (parts.Contains("drops")) yield return MapDrops(Player.m_localPlayer);
                if (parts.Contains("shop")) yield return MapShop(Player.m_localPlayer, prefix + "-shop");
                if (parts.Contains("uniques")) yield return MapUniques(Player.m_localPlayer, prefix + "-uniq");
                if (parts.Contains("pad")) yield return MapPad(Player.m_localPlayer, prefix + "-pad");
                if (parts.Contains("stack")) yield return MapStack(Player.m_localPlayer, prefix + "-stack", lowKey);
                if (parts.Contains("bosses")) yield return MapBosses(Player.m_localPlayer, prefix + "-boss");
                if (parts.Contains("layers")) yield return MapLayers(Player.m_localPlayer, prefix + "-layers");
            }
            finally
            {
                HallMapApi.ServerLaunch = hmOrig;
                HallMapClient.NoSave = noSaveOrig;
            }
        }
    }
}
