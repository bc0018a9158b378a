/*
 * Runs a self-test coroutine that launches a demo hall map for each of three themes and enters its
 * lobby. It saves pictures of the lobby gate while shut, while rising and once open, then checks
 * that the door reached its open state. It uses static state shared with the rest of SelfTest:
 * acBad counts failed Ac checks, ErrStart and ErrStop bracket error collection, HoldDoor keeps the
 * gate shut, and hmTestMaps gathers the created map ids. The player model, HUD and game camera are
 * switched off for the pictures and put back in the finally block, which also prints the summary.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using PassiveTree.Encounters;
using PassiveTree.Encounters.Halls;
using PassiveTree.Encounters.HallMaps;
using HallMaps = PassiveTree.Encounters.HallMaps;
using Halls = PassiveTree.Encounters.Halls;

namespace PassiveTree
{
    public static partial class SelfTest
    {

        // the door rising in the lobby: screenshots shut, mid-rise and open, and a check
        // that it did open
        private static IEnumerator HmDoorStep(Player p)
        {
            ErrStart();
            // Reset here so the summary line counts only this step's failed checks.
            acBad = 0;
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);
            HmPurgeMine(p);
            Camera cam = Camera.main;
            // Kept so the finally block can put the camera's field of view back after the
            // pictures; 65 is used when there is no main camera.
            float fov0 = cam != null ? cam.fieldOfView : 65f;
            GameCamera gc = GameCamera.instance;
            // Records the user's own HUD choice, so the HUD is restored to how it was rather than
            // forced visible.
            bool hud0 = Hud.instance != null && Hud.instance.m_userHidden;
            try
            {
                foreach (Theme biome in new[] { Theme.Forest, Theme.Mist, Theme.Ash })
                {
                    // hold it shut first so the first shot is definitely the closed one
                    HallMaps.HallMapRun.HoldDoor = true;
                    var map = HallMaps.HallMapDemo.Make(biome);
                    hmTestMaps.Add(map.Id);
                    Ac(HmLaunch(map, p.GetPlayerID()).Item1, biome + " map launched");
                    HallMaps.HallMapRun run = null;
                    yield return HmEnterLobby(Player.m_localPlayer, map, r =>
                    {
                        run = r;
                    });
                    // Skips this theme before the player model, HUD or camera are touched;
                    // HoldDoor stays true until the next theme sets it again or the finally block
                    // clears it.
                    if (run == null) { Ac(false, biome + ": no instance"); continue; }
                    yield return Until(() => run.gridBuilt, 40f);
                    yield return W(2f);

                    var lay = HallMaps.HallMapRun.LobbyLayout(biome);
                    Vector3 gate = HallMaps.HallMapLayouts.Gate(lay).Value.Item1;
                    // The eye sits 1.7 units above the lobby arrival point and looks at the gate
                    // 3.5 units up, so the shut and rising pictures share one view.
                    Vector3 eye = run.World(HallMapPlan.Lobby + HallMapRun.Arrive(lay) + Vector3.up * 1.7f);
                    Vector3 look = run.World(HallMapPlan.Lobby + new Vector3(gate.x, 3.5f, gate.z));
                    GameObject vis = Player.m_localPlayer.m_visual;
                    if (vis != null) { vis.SetActive(false); }
                    if (Hud.instance != null) { Hud.instance.m_userHidden = true; }
                    if (gc != null) { gc.enabled = false; }
                    string dir = Path.Combine(HmLookDir, "lobby");
                    string n = biome.ToString().ToLowerInvariant();
                    yield return HmShot(cam, eye, look, Path.Combine(dir, n + "-shut.jpg"));
                    // open it and catch it while it is rising, then once more when it is fully open
                    HallMaps.HallMapRun.HoldDoor = false;
                    // The step treats Door 1 as rising and Door 2 as fully open, so the rise
                    // picture is taken 2.9 seconds after rising starts.
                    yield return Until(() => run.Door == 1, 10f);
                    yield return W(2.9f);
                    yield return HmShot(cam, eye, look, Path.Combine(dir, n + "-rise.jpg"));
                    yield return Until(() => run.Door == 2, 10f);
                    yield return W(0.5f);
                    // The open picture is taken from 9 units on the negative z side of the gate at
                    // eye height, looking at the plan's entry point 1.5 units up.
                    yield return HmShot(cam, run.World(HallMapPlan.Lobby + new Vector3(gate.x, 1.7f, gate.z - 9f)), run.World(run.Plan.Entry.At + new Vector3(0f, 1.5f, 0f)), Path.Combine(dir, n + "-open.jpg"));
                    // Only the final door state is checked here; the saved pictures are not
                    // inspected.
                    Ac(run.Door == 2, biome + ": the door rose (shut, mid-rise, open shots)");

                    // The player model and game camera come back for each theme, but the HUD stays
                    // hidden until the finally block.
                    if (vis != null) { vis.SetActive(true); }
                    if (gc != null) { gc.enabled = true; }
                    HmCleanup();
                    if (arena.HasValue)
                    {
                        // Returns the player one unit above the arena point before the next theme.
                        Player.m_localPlayer.TeleportTo(arena.Value + Vector3.up, Quaternion.identity, true);
                        yield return Until(() => !Player.m_localPlayer.IsTeleporting(), 30f);
                        yield return W(1f);
                    }
                }
            }
            finally
            {
                // Runs when the loop ends or throws, so the gate is never left held shut for later
                // steps.
                HallMaps.HallMapRun.HoldDoor = false;
                if (Player.m_localPlayer != null && Player.m_localPlayer.m_visual != null)
                {
                    Player.m_localPlayer.m_visual.SetActive(true);
                }
                if (gc != null) { gc.enabled = true; }
                if (cam != null) { cam.fieldOfView = fov0; }
                if (Hud.instance != null) { Hud.instance.m_userHidden = hud0; }
                HmCleanup();
                Line("  hmapdoor: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
            }
        }
    }
}
