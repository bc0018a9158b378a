/*
 * An in-game check that runs as a coroutine, reporting pass or fail lines through Ac and a summary
 * through Line. It moves the player to the arena and times one profile save. It then launches a
 * demo map into halls and tests creature hostility, blade return and building damage, then boss
 * altar class choice, and finally teardown and relaunch, in that order, because later parts need
 * the run, blade slots and portal set up by earlier ones. The local player is re-read after
 * teleports, and the local functions at the end capture p, so the reassignments also update them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using PassiveTree.Encounters;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Encounters.Halls;
using Splatform;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // the 1.10.12 self test, sixth part: hall fixes -- the profile save behind the boards is one per burst, the creatures
        // of the halls do not fight each other, living weapons cut off come back to the smith and leave a building of the
        // player in peace, the altar of a hall boss offers a class, and the next map takes the same halls
        private static IEnumerator HallFix1106Step(Player p)
        {
            ErrStart();
            // acBad is zeroed here so the summary line at the end counts only failures from this
            // step.
            acBad = 0;
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);
            //    the 1.10.12 sixth part, the halls side:
            HmPurgeMine(p);
            var sw = Stopwatch.StartNew();
            // Timed alone on the calling thread, so the logged milliseconds cover exactly one save
            // and nothing queued after it.
            Game.instance.SavePlayerProfile(false, false);
            sw.Stop();
            Line($"  info one profile save: {sw.Elapsed.TotalMilliseconds:0} ms on the main thread (it was two per room laid)");
            // the save after board changes waits for a burst to end; this step clicks six boards at once
            HallMapClient.NoSave = false;
            // Baseline counter: six clicks must leave it unchanged at once, and after a 1.5 s wait
            // it must read exactly s0 + 1, not s0 + 6.
            var s0 = HallMapClient.ProfileSaves;
            for (var i = 0; i < 6; i++) HallMapClient.TestChange();
            Ac(HallMapClient.ProfileSaves == s0, "six board changes: no save at the click");
            yield return W(1.5f);
            Ac(HallMapClient.ProfileSaves == s0 + 1, $"one save after the burst: {HallMapClient.ProfileSaves - s0}");
            yield return LivingSteelTryBuild.Run(p, 1, _ => { });
            yield return W(2f);
            // Re-read after the build and wait; the teleport loop below then polls every 0.25 s
            // for at most 20 s, so at most 80 polls.
            p = Player.m_localPlayer;
            var t0 = 0f;
            while (t0 < 20f && p.IsTeleporting()) { yield return W(0.25f); t0 += 0.25f;  }
            // Picks the gate closest to the player, if one exists, and destroys it through its ZDO
            // before the demo map is launched.
            var gate0 = Object.FindObjectsByType<HallsGate>(FindObjectsSortMode.None)
                .OrderBy(g => V(g.transform.position, p.transform.position)).FirstOrDefault();
            if (gate0 != null) EncounterWorld.Destroy(gate0.GetComponent<ZNetView>().GetZDO());
            HallMap m1 = HallMapDemo.Make(Theme.Forest, 200, 0);
            hmTestMaps.Add(m1.Id);
            var l0 = HmLaunch(m1, p.GetPlayerID());
            Ac(l0.ok, $"map launched: {l0.err}");
            HallMapRun run = null;
            // run is filled only through the callback, so a null here means no lobby was entered
            // and the step ends early.
            yield return HmEnterLobby(p, m1, r => run = r);
            p = Player.m_localPlayer;
            if (run == null)
            {
                Ac(false, "no lobby");
                Subclasses.Bypass.Clear();
                Clear(p);
                Rows();
                HmPurgeMine(p);
                Line($"  hallfix1106: {(acBad == 0 ? "OK" : acBad + " FAIL(s)")}; errors: {ErrStop()}");
                yield break;
            }
            yield return Until(() => run.Status == HallMapRun.Open, 40);
            // Waits for four living blades, which the later parts index as Slots[0] and Slots[1].
            yield return Until(() => ForgeHost.AliveCount == 4, GbClear);
            //    two creatures that are enemies in the world: marked as creatures of the halls, they do not fight each other
            var a = SpawnAtSide("Greydwarf", -1.5f);
            var b = SpawnAtSide("Skeleton", 1.5f);
            yield return W(ArenaBumpsMax);
            // The first check runs before marking, so it shows the two kinds are hostile by
            // default and the later check shows the mark alone changes that.
            Ac(BaseAI.IsEnemy(a, b), "unmarked: a greydwarf and a skeleton are enemies, as in the world");
            // Both creatures get the same run key, and the next checks expect that shared mark to
            // stop hostility both ways while the player and a blade stay enemies.
            foreach (var c in new[] { a, b }) c.m_nview.GetZDO().Set("pt.halls.run", "test");
            Ac(!BaseAI.IsEnemy(a, b) && !BaseAI.IsEnemy(b, a), "creatures of the halls do not fight each other");
            Ac(BaseAI.IsEnemy(a, p) && BaseAI.IsEnemy(p, b) && BaseAI.IsEnemy(a, ForgeHost.Slots[0].Blade),
                "they still fight the player and his living weapons");
            ZNetScene.instance.Destroy(a.gameObject);
            ZNetScene.instance.Destroy(b.gameObject);
            yield return W(ArenaBumpsMax);
            //    a blade held far off comes back to the smith's side, but only after a delay
            var sl = ForgeHost.Slots[0];
            var blade = sl.Blade;
            // Speeds are stored so they can be restored; with all three at zero the blade cannot
            // walk, so coming back from 14 m counts only if the return is not its own movement.
            var keep = (blade.m_speed, blade.m_runSpeed, blade.m_walkSpeed);
            blade.m_speed = blade.m_runSpeed = blade.m_walkSpeed = 0f;
            ForgeHost.Place(blade, p.transform.position + p.transform.forward * 14f + Vector3.up);
            yield return W(0.2f);
            var ta = Time.time;
            var d0 = BladeDistance();
            yield return Until(() => BladeDistance() < 6f, 6f);
            // Passes only if the blade is under 6 m and at least 1.5 s passed since ta, so an
            // instant return from 14 m fails.
            Ac(BladeDistance() < 6f && Time.time - ta >= 1.5f, $"cut off at {d0:0} m: back at the smith's side after {Time.time - ta:0.0} s");
            //    left far behind, it comes back at once
            blade.m_speed = keep.Item1; blade.m_runSpeed = keep.Item2; blade.m_walkSpeed = keep.Item3;
            // Speeds restored, then placed at 28 m; this time it must be under 6 m in less than
            // 1.5 s, within the 3 s wait.
            ForgeHost.Place(blade, p.transform.position + p.transform.forward * 28f + Vector3.up);
            ta = Time.time;
            yield return W(0.1f);
            yield return Until(() => BladeDistance() < 6f, 3f);
            Ac(BladeDistance() < 6f && Time.time - ta < 1.5f, $"left far behind: back in {Time.time - ta:0.0} s");
            //    the living weapons do not strike the player's own building, only the rest
            var at2 = p.transform.position + p.transform.forward * 3f;
            var wl = Object.Instantiate(ZNetScene.instance.GetPrefab("wood_wall_half"), at2, Quaternion.identity);
            var ww = Object.Instantiate(ZNetScene.instance.GetPrefab("wood_wall_half"), at2 + p.transform.right * 3f, Quaternion.identity);
            // Only wl gets the player as creator; ww stays unowned, so the same hit must leave wl
            // unchanged and lower ww.
            wl.GetComponent<Piece>().SetCreator(p.GetPlayerID(), PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
            yield return W(ArenaBumpsMax);
            var healthL0 = ivw(wl);
            var healthW0 = ivw(ww);
            foreach (var w in new[] { wl, ww })
            {
                // Each wall gets the same hit: 20 blunt at its own position, tool tier 100, with
                // the slot 1 blade set as attacker.
                var h2 = new HitData();
                h2.m_damage.m_blunt = 20f;
                h2.m_point = w.transform.position;
                h2.m_toolTier = 100;
                h2.SetAttacker(ForgeHost.Slots[1].Blade);
                w.GetComponent<WearNTear>().Damage(h2);
            }
            yield return W(0.4f);
            Ac(ivw(wl) == healthL0 && ivw(ww) < healthW0,
                $"a living weapon spares what a player built ({healthL0:0} -> {ivw(wl):0}), strikes the rest ({healthW0:0} -> {ivw(ww):0})");
            ZNetScene.instance.Destroy(wl);
            ZNetScene.instance.Destroy(ww);
            //    the hall boss: brought to the arena and killed, then the altar offers a class
            yield return HmBossToArena(run);
            p = Player.m_localPlayer;
            t0 = 0f;
            // Every 0.5 s each mob of the boss room is hit with HKill, for up to 60 s or until
            // Status leaves 3; the check after expects Status 4.
            while (t0 < 60f && run.Status == 3)
            {
                foreach (var t in run.Mobs(run.Plan.BossIndex)) t.Damage(HKill(p, t.transform.position));
                yield return W(0.5f);
                t0 += 0.5f;
            }
            Ac(run.Status == 4, "the boss is down");
            yield return W(2f);
            var ta2 = HmProps(run, HmKind.Altar).FirstOrDefault();
            // The player ID is used as the altar slot key for AltarOpen.
            var slot = p.GetPlayerID();
            var free = ClassTrees.Of("asc-forge-master");
            Ac(ta2 != null && run.Tier > 0 && run.AltarOpen(slot), $"the altar stands, the pair waits (tier {run.Tier})");
            if (ta2 != null)
            {
                ta2.Interact(p, false, false);
                yield return W(2f);
                // The first use of the altar, while class nodes are still held, must close the
                // slot without opening the window; the second use checks that stays so.
                Ac(!run.AltarOpen(slot) && !HallsClassWindow.IsOpen, "with class nodes taken: the pair is taken, no class window");
                ta2.Interact(p, false, false);
                yield return W(1f);
                Ac(!HallsClassWindow.IsOpen, "pair taken, nodes taken: still no class window");
                // Walks the non-start nodes in reverse list order and toggles only those among the
                // current choices, so no unchosen node is toggled on.
                foreach (var node in free.Nodes.Where(n => !n.Start).Reverse().ToList())
                    if (ClassTrees.Choices(p, free).Contains(node.Local)) ClassTrees.Toggle(free, node);
                yield return W(ArenaBumpsMax);
                Ac(ClassTrees.Spent(free, ClassTrees.Choices(p, free)) == 0, "all nodes given back");
                // Three picks, the last going back to the first class, so the same altar must
                // allow a change more than once.
                var mine = new[] { "asc-link-warden", "asc-forge-master", "asc-link-warden" };
                for (var i = 0; i < mine.Length; i++)
                {
                    string want = mine[i];
                    ta2.Interact(p, false, false);
                    yield return W(ArenaBumpsMax);
                    Ac(HallsClassWindow.IsOpen, "the pair is spent, the altar still offers a class");
                    HallsClassWindow.Instance?.TestChoose(want);
                    yield return W(0.4f);
                    Ac(Subclasses.Active?.Key == want && !HallsClassWindow.IsOpen, "class changed at the same altar: " + Subclasses.Active?.Key);
                }
            }
            //    a dropped item must be gone together with the halls
            var dr0 = Object.Instantiate(ObjectDB.instance.GetItemPrefab("Wood"), p.transform.position + Vector3.up, Quaternion.identity);
            // The ZDO id is kept so, after teardown, a null from GetZDO shows the wood was
            // removed; if instantiation gave null, ZDOID.None is used.
            var drLeft = dr0  != null ? dr0 .GetComponent<ZNetView>().GetZDO().m_uid : ZDOID.None;
            yield return W(0.5f);
            yield return Until(() => HmProps(run, HmKind.Exit).Any(), GbClear);
            // Only an exit prop active in the hierarchy counts as the standing portal.
            var p2 = HmProps(run, HmKind.Exit).FirstOrDefault(ep => ep.gameObject.activeInHierarchy);
            Ac(p2 != null && run.Door == 2 && !run.Over, "the portal stands in the arena after the boss, the door is open, the halls hold");
            if (p2 != null)
            {
                //    another map right after taking the portal: the halls are still standing
                var m2 = HallMapDemo.Make(Theme.Forest, 200, 0);
                // The second map reuses the first map's gate, which the later check that the same
                // halls take the next map depends on.
                m2.Gate = m1.Gate;
                hmTestMaps.Add(m2.Id);
                p2.Interact(p, false, false);
                yield return Until(() => run.InLobby(Player.m_localPlayer.transform.position), 20);
                Ac(run.InLobby(Player.m_localPlayer.transform.position) && run.GridRoot != null, "the player is in the lobby, the halls still stand");
                yield return Until(() => run.Door == 3, 10);
                // Door must reach 3 while the halls are not closed and the grid still exists, so
                // the player standing in the lobby alone does not trigger teardown.
                Ac(run.Door == 3 && !run.Closed && run.GridRoot != null,
                    $"nobody inside, standing in the lobby does not count: the door comes down first (door {run.Door}, closed {run.Closed})");
                var held = HmLaunch(m2, Player.m_localPlayer.GetPlayerID());
                // The launch is expected to fail while Door is 3 and the halls stand, and the
                // error text is logged.
                Ac(!held.ok, "no new map while the halls stand: " + held.err);
                yield return Until(() => run.Door == 0, 15);
                yield return W(1.5f);
                Ac(run.Door == 0 && run.Closed && run.GridRoot == null,
                    $"door shut, then the halls gone: door {run.Door}, closed {run.Closed}, grid {run.GridRoot != null}");
                // Mobs, live count and the dropped wood must all be gone once Door is 0, the run
                // is closed and GridRoot is null.
                Ac(run.Mobs().Count == 0 && run.LiveCount == 0 && ZDOMan.instance.GetZDO(drLeft) == null,
                    $"nothing left: mobs {run.Mobs().Count}, live things {run.LiveCount}, the dropped wood {(ZDOMan.instance.GetZDO(drLeft) != null ? "still there" : "gone")}");
                var l2 = HmLaunch(m2, Player.m_localPlayer.GetPlayerID());
                Ac(l2.ok, "the next map launches: " + l2.err);
                var now = HallMapRun.Mine;
                // Waits up to 40 s for the run to stay the same, have a Hold, and show an exit
                // prop lifted within 2 m of its Home.
                yield return Until(() => HallMapRun.Mine == now && now.Hold != null
                    && HmProps(now, HmKind.Exit).Any(ep => ep.Lifted() && Vector3.Distance(ep.transform.position, ep.Home) < 2f), 40);
                yield return Until(() => HallMapRun.Mine == now && !now.Over && now.Door != 0, 25);
                // Reference equality: the relaunched map must be carried by the same HallMapRun
                // object as before.
                Ac(now == run, "the same halls take the next map");
                Ac(now != null && now.MapId == m2.Id && !now.Over && now.Door != 0,
                    $"its halls stand and the door rises: door {now?.Door}");
            }
            // Cleanup runs after both branches: class tree choices and the active class key
            // written by the altar test are removed, and the bypass is cleared.
            p = Player.m_localPlayer;
            p.m_customData.Remove(ClassTrees.SaveKey(free.Key));
            p.m_customData.Remove("pt.sub.active");
            Subclasses.Bypass.Clear();
            Clear(p);
            Rows();
            HmPurgeMine(p);
            Line($"  hallfix1106: {(acBad == 0 ? "OK" : acBad + " FAIL(s)")}; errors: {ErrStop()}");

            // Spawns 8 m ahead, shifted sideways by side, so -1.5 and 1.5 put the two creatures 3
            // m apart.
            Character SpawnAtSide(string prefab, float side)
            {
                var go = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab),
                    p.transform.position + p.transform.forward * 8f + p.transform.right * side, Quaternion.identity);
                return go.GetComponent<Character>();
            }

            // Reads sl.Blade and the captured p on each call, so it follows whichever player
            // reference is current.
            float BladeDistance() => Vector3.Distance(sl.Blade.transform.position, p.transform.position);
        }
    }
}
