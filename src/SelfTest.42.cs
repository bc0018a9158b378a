/*
 * Runs three coroutine checks for the halls from the self-test's arena: floors and altar points,
 * the class window, and floor atmosphere. Each step sets the shared failure counter acBad to zero
 * and starts error capture with ErrStart. It then clears the player, turns on god mode and yields
 * into the arena. Its finally block undoes test switches and saved character data, then prints a
 * summary with ErrStop's result. Entering or leaving the halls can replace the player object, so
 * the steps read Player.m_localPlayer again after each move.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PassiveTree.Encounters.Halls;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace PassiveTree
{
  /// <summary>
  /// The halls' own checks: floors and bosses by biome level, the point pairs
  /// an altar gives once per floor, a run to a floor boss and its altar, the
  /// class window with its early-access classes, and each floor's atmosphere
  /// in the room and the lobby, gone again outside.
  /// </summary>
  public static partial class SelfTest
  {
    /// <summary>
    /// Saves the character's halls marks, applied marker and active class, plus this player's world
    /// grant key. It then clears the marks and the grant key so the point checks start from
    /// nothing. The finally block puts the saved values back however the step ends.
    /// </summary>
    private static IEnumerator HallsFloorsStep(Player p)
    {
      ErrStart();
      acBad = 0;
      Clear(p);
      p.SetGodMode(true);
      yield return ToArena(p);
      HPurgeMine(p);
      string marksWas = p.m_customData.TryGetValue("pt.halls.marks", out var marks) ? marks : null;
      string appliedWas = p.m_customData.TryGetValue("pt.halls.applied", out var applied) ? applied : null;
      string classWas = p.m_customData.TryGetValue("pt.sub.active", out var active) ? active : null;
      // The player ID is written with the invariant culture, so the key text does not depend on
      // the machine's locale.
      string grantKey = "pov_hallsgrant_" + p.GetPlayerID().ToString(CultureInfo.InvariantCulture);
      string grantsWas = WorldKeys.Get(grantKey, out var grants) ? grants : null;
      WorldKeys.Remove(grantKey);
      p.m_customData.Remove("pt.halls.marks");
      p.m_customData.Remove("pt.halls.applied");
      HTests(true);
      Tunables.TestSet("halls.floor-rooms", default(float?));
      try
      {
        // Expected floor count for each biome. Every floor must also have exactly one boss, so the
        // boss count is compared with the same number.
        var expected = new (Heightmap.Biome Biome, int Floors)[]
        {
          (Heightmap.Biome.Meadows, 1),
          (Heightmap.Biome.BlackForest, 1),
          (Heightmap.Biome.Swamp, 2),
          (Heightmap.Biome.Mountain, 3),
          (Heightmap.Biome.Plains, 4),
          (Heightmap.Biome.Mistlands, 5),
          (Heightmap.Biome.AshLands, 6),
          (Heightmap.Biome.DeepNorth, 7),
        };
        foreach (var (biome, floors) in expected)
        {
          // A biome whose level comes back below 1 is treated as level 1. The route seed is fixed
          // for each level (1234 + level).
          int level = Mathf.Max(1, BiomeLevels.Of(biome));
          int tier = HallsDefs.TierOf(level);
          Route route = Route.Make(1234 + level, tier, HallsDefs.FloorsOfLevel(level));
          // Collects every non-boss trial that sits on a floor before HallsDefs.Unlocked allows
          // it, written as key@floor. The check wants this list to be empty.
          List<string> early = route.Nodes
            .Where(n => !n.IsBoss && !HallsDefs.Unlocked(n.Trial, n.Floor))
            .Select(n => HallsDefs.TrialKey(n.Trial) + "@" + n.Floor)
            .ToList();
          int bosses = route.Nodes.Count(n => n.IsBoss);
          // Floor 1's distinct trial keys are only used in the message, to show what the first
          // floor offers.
          string firstFloor = string.Join(",", route.Nodes
            .Where(n => n.Floor == 1 && !n.IsBoss)
            .Select(n => HallsDefs.TrialKey(n.Trial))
            .Distinct());
          Ac(route.Floors == floors && bosses == floors && early.Count == 0,
            string.Format("{0} (level {1}): {2} floor(s), {3} boss(es) - expected {4}; trials before their floor: {5}; floor 1 offers {6}",
              biome, level, route.Floors, bosses, floors, early.Count == 0 ? AgNone : string.Join(",", early), firstFloor));
        }
        // Prints the biome key, boss prefab and room set for floors 1 to 7 as information only. A
        // missing boss shows as "missing" here and fails the next check.
        for (int floor = 1; floor <= 7; floor++)
        {
          Line(string.Format("  floor {0} ({1}): boss {2}, room set {3} or floor{4}",
            floor, HallsRooms.BiomeKey[floor], HallsBosses.Prefab(floor) ?? "missing",
            HallsRooms.BiomeName(HallsRooms.Kind.Room, floor, Trial.Watch), HallsRooms.SetOf(floor)));
        }
        Ac(Enumerable.Range(1, 7).All(f => HallsBosses.Prefab(f) == "PoV_HallsBoss" + f), "a floor boss for every biome floor");
        // Trace from an empty ledger: floor 1 gives pair 1, so Granted is 2. Floor 1 again gives 0
        // under any run id. Floor 2 gives pair 2, for a total of 4. Floor 4 also fills the skipped
        // floor 3, giving two pairs and a total of 8, and the marks read 1,2,3,4.
        Ac(HallsPoints.Apply(p, "fl-a", 1) == 1 && HallsPoints.Granted(p) == 2, "floor 1's altar: pair 1, +2");
        Ac(HallsPoints.Apply(p, "fl-a", 1) == 0 && HallsPoints.Apply(p, "fl-b", 1) == 0, "floor 1 again (same or another run): nothing");
        Ac(HallsPoints.Apply(p, "fl-c", 2) == 1 && HallsPoints.Granted(p) == 4, "floor 2: pair 2, +2");
        Ac(HallsPoints.Apply(p, "fl-d", 4) == 2 && HallsPoints.Granted(p) == 8, "floor 4 without floor 3: pairs 3 and 4, +4 (owner 03.12.2026: a skipped tier comes with the higher one)");
        Ac(HallsPoints.Marks(p).SetEquals(new[] { 1, 2, 3, 4 }) && p.m_customData["pt.halls.marks"] == "1,2,3,4",
          "the ledger on the character: " + p.m_customData["pt.halls.marks"]);
        // The ledger and grant key are cleared again, so the live altar below starts from no
        // marks.
        p.m_customData.Remove("pt.halls.marks");
        p.m_customData.Remove("pt.halls.applied");
        WorldKeys.Remove(grantKey);

        // Live part: build a gate, enter it, and stage a route whose only room is floor 1's boss.
        // HSolve must bring the run to phase 3, which the check reads as the boss having fallen.
        HallsGate gate = HGate(p, 30);
        yield return W(1f);
        yield return HEnter(Player.m_localPlayer, gate, false);
        // Entering can hand over a new local player, so later reads use Player.m_localPlayer
        // rather than the old p.
        p = Player.m_localPlayer;
        HallsRun run = HallsRun.Mine;
        if (run == null)
        {
          Ac(false, "no run");
          yield break;
        }
        run.TestStage(HRoute(1, new[] { Trial.Boss }), 0, p.GetPlayerID(), p.GetPlayerName());
        yield return HIntoRoom(run, 25f);
        yield return HSolve(Player.m_localPlayer, run, 120f);
        Ac(run.Phase == 3, string.Format("the floor's boss fell (phase {0})", run.Phase));
        int before = HallsPoints.Granted(Player.m_localPlayer);
        // The altar prop may show up a little after the boss dies, so this waits up to 8 s. The
        // screenshot is taken only if an altar was found, but HAltar is called either way.
        yield return Until(() => HProps(run, PropKind.Shrine).Count > 0, 8f);
        HallsProp altar = HProps(run, PropKind.Shrine).FirstOrDefault();
        if (altar != null)
        {
          Move(Player.m_localPlayer, altar.transform.position + Vector3.back * 5f + Vector3.up * 0.4f);
          HLook(Player.m_localPlayer, altar.transform.position + Vector3.up * 2f);
          yield return W(0.8f);
          yield return Shot("hallsfloors-altar-mark", ArenaBumpsMax);
        }
        yield return HAltar(run, 1);
        yield return Until(() => HallsPoints.Granted(Player.m_localPlayer) > before, 6f);
        Ac(HallsPoints.Has(Player.m_localPlayer, 1) && HallsPoints.Granted(Player.m_localPlayer) == before + 2,
          string.Format("the altar of floor 1 gave pair 1: {0} -> {1}", before, HallsPoints.Granted(Player.m_localPlayer)));
        // Starts as true, so a callback that never arrives within 0.6 s fails the check. Only an
        // explicit refusal from the run passes.
        bool again = true;
        run.Ask(HallsRun.Act.Altar, 0, 1, (ok, _) => { again = ok; });
        yield return W(0.6f);
        Ac(!again, "the same altar twice: refused by the run's owner");
        HallsProp shrine = HProps(run, PropKind.Shrine).FirstOrDefault();
        yield return W(0.5f);
        // An altar with no Mark object also counts as showing no sign.
        Ac(shrine != null && (shrine.Mark == null || !shrine.Mark.activeSelf), "no quest sign over a taken altar");
      }
      finally
      {
        // Cleanup reads Player.m_localPlayer, because p may still be the player from before
        // entering.
        HTests(false);
        HCleanup();
        Player local = Player.m_localPlayer;
        if (local != null)
        {
          if (marksWas != null)
            local.m_customData["pt.halls.marks"] = marksWas;
          else
            local.m_customData.Remove("pt.halls.marks");
          if (appliedWas != null)
            local.m_customData["pt.halls.applied"] = appliedWas;
          else
            local.m_customData.Remove("pt.halls.applied");
          if (classWas != null)
            local.m_customData["pt.sub.active"] = classWas;
          else
            local.m_customData.Remove("pt.sub.active");
        }
        // The grant key is written back from the saved text, or removed if there was none.
        if (grantsWas != null)
          WorldKeys.Set(grantKey + " " + grantsWas);
        else
          WorldKeys.Remove(grantKey);
        Line("  hallsfloors: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
      }
      // If the step ended while the player was still above 3000 in height (the halls, by this
      // step's own leave check), the player is sent back to the arena.
      Player after = Player.m_localPlayer;
      if (after != null && after.transform.position.y > 3000f)
        yield return ToArena(after);
    }

    /// <summary>
    /// Only the active class is saved and restored here. The window works on the real class list.
    /// </summary>
    private static IEnumerator HallsClassStep(Player p)
    {
      ErrStart();
      acBad = 0;
      Clear(p);
      p.SetGodMode(true);
      yield return ToArena(p);
      string classWas = p.m_customData.TryGetValue("pt.sub.active", out var active) ? active : null;
      try
      {
        List<ClassTrees.Def> list = HallsClassWindow.Classes;
        Line("  classes: " + string.Join(AgComma, list.Select(d => d.Key + (HallsClassWindow.Locked(d) ? " (locked)" : ""))));
        // The window must show exactly the classes whose path fits. Its unlocked count must match
        // the number of classes usable right now.
        int fitting = Subclasses.Shown.Count(Subclasses.PathFits);
        int usable = list.Count(d => !HallsClassWindow.Locked(d));
        int usableNow = Subclasses.Shown.Count(Subclasses.Usable);
        Ac(list.Count == fitting && usable == usableNow,
          string.Format("the medallions: {0} shown (of {1}), {2} usable (want 12 and 6 without Link here: {3} usable now)",
            list.Count, Subclasses.Shown.Count, usable, usableNow));
        // An empty list passes and ends the step. The finally block still restores the class and
        // closes the window.
        if (list.Count == 0)
        {
          Ac(true, "no class trees in this build: the altar gives its pair without a choice");
          yield break;
        }
        // The active class is cleared before the window opens. The saved value comes back in the
        // finally block.
        p.m_customData.Remove("pt.sub.active");
        string chosen = null;
        HallsClassWindow.Open(k => { chosen = k; });
        yield return W(0.8f);
        Ac(HallsClassWindow.IsOpen, "the class window opens");
        yield return Shot("hallsclass-row", ArenaBumpsMax);
        HallsClassWindow window = HallsClassWindow.Instance;
        // The first locked class is used for the early-access checks. A pointer-enter on its
        // medallion's Circle child must produce the early-access hover text. The number of
        // EarlyAccessNote plates must also equal the number of Early Access button labels.
        ClassTrees.Def early = list.FirstOrDefault(HallsClassWindow.Locked);
        if (early != null)
        {
          RectTransform medal = window.TestMedal(early.Key);
          Transform circle = medal != null ? medal.Find("Circle") : null;
          // If the medallion or its Circle is not found, no event is sent, and the hover check
          // reads whatever text is already there.
          if (circle != null)
            ExecuteEnter(circle.gameObject);
          yield return W(0.4f);
          yield return Shot("hallsclass-early-hover", 0.2f);
          Ac(window.HoverText.Contains(L.Id("enc.halls.class-early2", "Early access — get it on Discord.")), "early-access hover: " + window.HoverText);
          List<TMP_Text> plates = window.GetComponentsInChildren<TMP_Text>(true)
            .Where(t => t.name == "EarlyAccessNote")
            .ToList();
          int buttons = window.GetComponentsInChildren<TMP_Text>(true)
            .Count(t => t.text == L.Id("enc.halls.class-early-button", "Early Access"));
          Ac(plates.Count > 0 && buttons == plates.Count,
            string.Format("early-access classes: {0} Early Access buttons, {1} plates (owner 08.11.2026)", buttons, plates.Count));
        }
        else
        {
          Line("  (no early-access class in this build to hover)");
        }
        // The first unlocked class is picked. Selecting it must make its medallion wider than 600
        // px and preview every node of its tree.
        ClassTrees.Def pick = list.FirstOrDefault(d => !HallsClassWindow.Locked(d));
        if (pick == null)
        {
          Ac(false, "no class can be chosen");
          yield break;
        }
        window.TestSelect(pick.Key);
        yield return W(0.6f);
        yield return Shot("hallsclass-selected", ArenaBumpsMax);
        RectTransform picked = window.TestMedal(pick.Key);
        Ac(window.Selected == pick.Key && window.PreviewNodes == pick.Nodes.Count && picked != null && picked.sizeDelta.x > 600f,
          string.Format("{0} forward ({1:0} px) with its tree inside the circle: {2} of {3} nodes",
            pick.Key, picked?.sizeDelta.x, window.PreviewNodes, pick.Nodes.Count));
        // Confirming must hand the key to the callback given to Open and close the window. The
        // choice is then applied through ClassTrees.Choose and read back with Chosen.
        window.TestConfirm();
        yield return W(ArenaBumpsMax);
        Ac(chosen == pick.Key && !HallsClassWindow.IsOpen, "confirm returns the choice (" + chosen + ")");
        Ac(ClassTrees.Choose(Player.m_localPlayer, chosen) && ClassTrees.Chosen(Player.m_localPlayer) == pick.Key,
          "the class is set through the class system: " + ClassTrees.Chosen(Player.m_localPlayer));
      }
      finally
      {
        Player local = Player.m_localPlayer;
        if (local != null)
        {
          if (classWas != null)
            local.m_customData["pt.sub.active"] = classWas;
          else
            local.m_customData.Remove("pt.sub.active");
        }
        HallsClassWindow.Close();
        Line("  hallsclass: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
      }
    }

    /// <summary>
    /// Sends a pointer-enter to one object directly, so a hover shows without moving the mouse. The
    /// event data is built on the current EventSystem.
    /// </summary>
    private static void ExecuteEnter(GameObject go)
    {
      ExecuteEvents.Execute(go, new PointerEventData(EventSystem.current), ExecuteEvents.pointerEnterHandler);
    }

    /// <summary>
    /// Turns the atmosphere tunable on and records the outside environment name, which is used only
    /// in the final message. The name stays empty when there is no EnvMan.
    /// </summary>
    private static IEnumerator HallsAtmoStep(Player p)
    {
      ErrStart();
      acBad = 0;
      Clear(p);
      p.SetGodMode(true);
      yield return ToArena(p);
      HPurgeMine(p);
      HTests(true);
      Tunables.TestSet("halls.atmosphere", 1f);
      string envOut = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment()?.m_name : "";
      try
      {
        HallsGate gate = HGate(p, 200);
        yield return W(1f);
        yield return HEnter(Player.m_localPlayer, gate, false);
        p = Player.m_localPlayer;
        HallsRun run = HallsRun.Mine;
        if (run == null)
        {
          Ac(false, "no run");
          yield break;
        }
        // At least one floor is walked, even if HallsRooms.Floors is 0.
        int floors = Mathf.Max(1, HallsRooms.Floors);
        Ac(EnvMan.instance != null && Enumerable.Range(1, 5).All(f => EnvMan.instance.GetEnv(HallsAtmosphere.EnvName(f)) != null),
          "five floor environments registered with the game");
        for (int floor = 1; floor <= floors; floor++)
        {
          // Each floor gets a two-trial route. After 2.5 s in the room, three things must hold:
          // the environment is that floor's, post-processing is applied, and a PT_HallsDust
          // particle system lies inside this run's room.
          run.TestStage(HRoute(floor, new[] { Trial.Watch, Trial.Seals }), 0, p.GetPlayerID(), p.GetPlayerName());
          yield return HIntoRoom(run, 25f);
          p = Player.m_localPlayer;
          yield return W(2.5f);
          string env = EnvMan.instance.GetCurrentEnvironment()?.m_name ?? "";
          bool dust = UnityEngine.Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None)
            .Any(x => x.name == "PT_HallsDust" && run.InRoom(x.transform.position));
          Ac(env == HallsAtmosphere.EnvName(floor) && HallsAtmosphere.PostApplied && dust,
            string.Format("floor {0} room: environment {1} (wanted {2}), post-processing {3}, dust {4}; fog {5:0.000}",
              floor, env, HallsAtmosphere.EnvName(floor), HallsAtmosphere.PostApplied, dust, RenderSettings.fogDensity));
          // Aims 20 units ahead in room space with a camera distance of 6 for the screenshot.
          HLook(p, run.World(HallsRun.RoomAt, new Vector3(0f, 1f, 20f)));
          if (GameCamera.instance != null)
            GameCamera.instance.m_distance = 6f;
          yield return Shot("hallsatmo-floor" + floor + "-room", 0.4f);
          // The room's way-back prop leads to the lobby. There, IsOurs must accept the
          // environment, not only this floor's own one.
          HallsProp back = HProps(run, PropKind.Back).FirstOrDefault();
          if (back != null)
            back.Interact(p, false, false);
          yield return Until(() => run.InLobby(Player.m_localPlayer.transform.position), 15f);
          yield return W(2f);
          env = EnvMan.instance.GetCurrentEnvironment()?.m_name ?? "";
          Ac(HallsAtmosphere.IsOurs(env), string.Format("floor {0} lobby: environment {1}", floor, env));
          yield return Shot("hallsatmo-floor" + floor + "-lobby", 0.4f);
        }
        // Leaving may take up to 60 s, and the environment wait is limited by GbClear. If the
        // player is not out in time, only a note is printed, and the final check still runs.
        HallsUse.Leave(run, Player.m_localPlayer);
        yield return Until(() => Player.m_localPlayer.transform.position.y < 3000f && !Player.m_localPlayer.IsTeleporting(), 60f);
        bool outNow = Player.m_localPlayer.transform.position.y < 3000f;
        yield return Until(() => !HallsAtmosphere.IsOurs(EnvMan.instance.GetCurrentEnvironment()?.m_name) && !HallsAtmosphere.PostApplied, GbClear);
        string outside = EnvMan.instance.GetCurrentEnvironment()?.m_name ?? "";
        if (!outNow)
          Line("  ! the way out did not finish in 60 s (the game's area-ready at the gate)");
        // Outside, the environment must not be a halls one, post-processing must be off, and no
        // forced environment may remain.
        Ac(!HallsAtmosphere.IsOurs(outside) && !HallsAtmosphere.PostApplied && string.IsNullOrEmpty(EnvMan.instance.m_forceEnv),
          string.Format("outside again: environment {0} (was {1}), forced '{2}', post-processing restored {3}",
            outside, envOut, EnvMan.instance.m_forceEnv, !HallsAtmosphere.PostApplied));
      }
      finally
      {
        HTests(false);
        Tunables.TestSet("halls.atmosphere", default(float?));
        HCleanup();
        // Release is called on every exit path, including an early yield break.
        HallsAtmosphere.Release();
        Line("  hallsatmo: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
      }
      Player after = Player.m_localPlayer;
      if (after != null && after.transform.position.y > 3000f)
        yield return ToArena(after);
    }
  }
}
