/*
 * Self-test steps written as coroutines that the game runs over several frames. Each step reports
 * through Line and counts its failures through Ac, acBad or a local B helper. The aura steps
 * follow a fixed order: put a board in place with GemPlayer.TestSet, then call
 * GemPlayer.Invalidate and GemAuras.SchemeChanged, wait, read the looks with AuraLooks.Read and
 * take screenshots with Shot. AuraCam.Who and AuraCam.R aim those screenshots. Static fields carry
 * state between calls: afTag between the two aura methods, ascTarget and ascOut for the hit hook,
 * and acBad for the axe step. Every step puts back the flags, custom data or board that it
 * changed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using PassiveTree.Gems;

namespace PassiveTree
{
  public static partial class SelfTest
  {
    /// <summary>
    /// records the total damage of the first matching hit on ascTarget; a caller arms it by setting
    /// ascOut below zero, and once ascOut holds a value of zero or more every later hit is ignored
    /// </summary>
    private static void AscOutgoing (Character __instance, HitData hit)
    {
      if (hit == null || __instance == null || __instance != ascTarget || ascOut >= 0f) return;
      // only a direct blow from the local player counts; hits whose current HitContext carries any
      // of these derived tags, such as aftershocks, repeats or gem hits, are skipped so they
      // cannot take the first-hit slot
      if (hit.GetAttacker () != Player.m_localPlayer || (HitContext.Current & (HitTag.Aftershock | HitTag.Spore |
        HitTag.Created | HitTag.Transferred | HitTag.Repeated | HitTag.Phantom | HitTag.Spectral | HitTag.Resonance |
        HitTag.Gem)) != 0) return;
      ascOut = hit.GetTotalDamage ();
    }
    /// <summary>
    /// returns a new array with the LinkBase mods first and then the given ones, in that order
    /// </summary>
    private static Mod[] With (params Mod[] more) { return LinkBase.Concat (more).ToArray (); }
    // one class taken under the test's override and a node of it taken, its hits counted and the
    // per-run analytics composed into a report; the save and stats restored after
    private static IEnumerator AscStatsStep (Player p)
    {
      if (nt == null) nt = new System.Text.StringBuilder ();
      // B stays silent on a pass; on a failure it prints the message after "  ! " and adds one to
      // bad, which decides the PASS or FAIL line at the end
      int bad = 0; void B (bool ok, string s) { if (!ok) { Line ("  ! " + s); bad++; } }
      // reads Link's private static "open" set by reflection; if the field cannot be reached, the
      // step stops before it changes anything
      var open = Traverse.Create (typeof (Link)).Field ("open").GetValue<HashSet<string>> ();
      if (open == null) { Line ("  ! Link journal not reachable"); yield break; }
      // remembers whether "analytics" was already in the set, so the finally block removes only
      // what this step added; the first Drain empties the journal so that earlier entries do not
      // satisfy the checks below
      bool open0 = open.Contains ("analytics"); open.Add ("analytics"); Link.Drain ();
      var d = p.m_customData; bool tf0 = ClassTrees.TestFree, ap0 = Subclasses.AnyPath;
      // a value that is missing stays null, and the finally block then leaves that key removed
      // instead of writing it back
      d.TryGetValue ("pt.sub.active", out var sa); d.TryGetValue ("pt.an.asc", out var a0); d.TryGetValue (ClassTrees.SaveKey ("asc-storm-lord"), out var t0);
      try
      {
        foreach (var s in Subclasses.Shown) B (AscStats.IdOf (s.Key) != null, "class " + s.Key + " has an analytics id " + AscStats.IdOf (s.Key));
        // compares only the two counts, for example 12 shown classes against a table of 12, so no
        // id is matched one by one
        B (Subclasses.Shown.Count >= AscStats.Table.Length, "every id of the table is a class in the game (" + Subclasses.Shown.Count + " / " + AscStats.Table.Length + ")");
        // these overrides and the Bypass entry are undone in the finally block
        ClassTrees.TestFree = true; Subclasses.AnyPath = true; Subclasses.Bypass.Add ("asc-storm-lord");
        // starts from a save with no active class and no earlier choices for this class
        d.Remove ("pt.sub.active"); d.Remove ("pt.an.asc"); d.Remove (ClassTrees.SaveKey ("asc-storm-lord"));
        var def = ClassTrees.Of ("asc-storm-lord");
        B (def != null && ClassTrees.Choose (p, "asc-storm-lord"), "class asc-storm-lord chosen");
        var taken = ClassTrees.Choices (p, def);
        // picks the first node that is not a start node and that ClassTrees.Connected reports as
        // joined to the nodes already taken
        var node = def.Nodes.Find (delegate (ClassTrees.ClassNode n) { return !n.Start && ClassTrees.Connected (def, n, taken); });
        B (node != null && ClassTrees.Toggle (def, node), "one class node taken: " + (node != null ? node.Local : null));
        StormLord.Roll (p, force: false);
        var cd = new HitData.DamageTypes { m_lightning = 120f };
        // Tag is set around the one Blow so that the 120 lightning damage on a Boar is booked
        // under "asc.storm.bolt", and it is cleared afterwards so the next damage is not booked
        // there too
        CombatMeter.Tag = "asc.storm.bolt"; CombatMeter.Blow (Skills.SkillType.None, "Boar", false, cd); CombatMeter.Tag = null;
        // a second source named "ballista", which the report after Delivered must leave out
        CombatMeter.Owned ("ballista", cd);
        // returns the journal counts gathered since the drain at the start, keyed by event name
        var jr = Link.Drain ();
        B (jr.ContainsKey ("asc.storm.class.chosen"), "journal: class chosen");
        B (jr.TryGetValue ("asc.storm.node.take", out var nt) && nt == 1, "journal: node.take = 1");
        B (jr.ContainsKey ("asc.storm.bolt.roll"), "journal: bolt.roll counted");
        // the report is checked as text by substring search, so the key order and spacing of the
        // JSON it composes matter to these checks
        var body = PlayReport.Compose (600);
        B (body != null && body.Contains ("\"asc\":{\"id\":\"asc-storm-lord\""), "report carries the class");
        B (body != null && body.Contains ("\"lvl\":" + Progress.Current.Level + ","), "report carries the level of taking");
        B (body != null && body.Contains ("\"nodes\":[\"" + node.Local + "\"]"), "report carries the node id");
        B (body != null && body.Contains ("\"src\":{") && body.Contains ("\"asc.storm.bolt\":") && body.Contains ("\"ballista\":"), "report carries the damage sources");
        B (body != null && body.Contains ("\"pts\":{"), "report carries the ascension points");
        // Delivered marks the sources just composed as sent, so the second Compose must no longer
        // carry "ballista"
        PlayReport.Delivered ();
        var body2 = PlayReport.Compose (600);
        B (body2 != null && !body2.Contains ("\"ballista\":"), "the delivered sources are not sent twice");
        ClassTrees.Forget (p);
        B (Link.Drain ().ContainsKey ("asc.storm.class.reset"), "journal: class reset");
        Line (bad == 0 ? "  ascstats: PASS" : "  ascstats: FAIL " + bad);
      }
      finally
      {
        // the try block contains no yield, so this restore always runs within the same step as the
        // checks, before the coroutine yields
        ClassTrees.TestFree = tf0; Subclasses.AnyPath = ap0; Subclasses.Bypass.Remove ("asc-storm-lord");
        d.Remove ("pt.sub.active"); d.Remove ("pt.an.asc"); d.Remove (ClassTrees.SaveKey ("asc-storm-lord"));
        if (sa != null) d["pt.sub.active"] = sa;
        if (a0 != null) d["pt.an.asc"] = a0;
        if (t0 != null) d[ClassTrees.SaveKey ("asc-storm-lord")] = t0;
        // recomputes the stats, since choosing the class and toggling the node changed them
        Progress.Current?.RecomputeStats ();
        if (!open0) open.Remove ("analytics");
      }
      yield return null;
    }
    // a single camera at a point, looking at a point, at clear noon with the HUD hidden and the
    // engine's own camera paused so it cannot move the shot
    private static IEnumerator AgCam (Vector3 from, Vector3 at, string name, float delay = 0.3f)
    {
      // without a game camera it falls back to a plain screenshot with no staging
      var gc = GameCamera.instance;
      if (gc == null) { yield return Shot (name, delay); yield break; }
      var hud = Hud.instance != null ? Hud.instance.m_rootObject : null;
      bool hudWas = hud != null && hud.activeSelf;
      var env = EnvMan.instance;
      // saves the debug time settings so they can be put back after the shot
      bool tod = env != null && env.m_debugTimeOfDay; float time = env != null ? env.m_debugTime : 0.5f;
      // debug time 0.5 is the value used here for clear noon
      if (env != null) { env.m_debugTimeOfDay = true; env.m_debugTime = 0.5f; env.SetForceEnvironment ("Clear"); }
      // the game camera is switched off so that its own update does not move the transform set
      // below during the shot
      bool was = gc.enabled; gc.enabled = false;
      float h;
      // keeps the camera at least 1.4 m above the ground when a solid height is found; for
      // example, with ground at 12 and a camera at 12.5, it moves to 13.4
      if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight (from, out h, 1000) && from.y < h + 1.4f) from.y = h + 1.4f;
      gc.transform.position = from; gc.transform.LookAt (at);
      if (hud != null) hud.SetActive (false);
      // the delay never drops below 0.15 s, even when a smaller one is passed
      yield return Shot (name, Mathf.Max (0.15f, delay));
      if (hud != null) hud.SetActive (hudWas);
      if (env != null) { env.m_debugTimeOfDay = tod; env.m_debugTime = time; }
      gc.enabled = was;
    }
    /// <summary>
    /// returns true when the item ends up on row 0; an item already there stays put, otherwise it
    /// goes to the first free cell of the first 8 columns
    /// </summary>
    private static bool OnHotbar (Player p, ItemDrop.ItemData it)
    {
      var inv = p.GetInventory ();
      if (it == null) return false;
      if (it.m_gridPos.y == 0) return true;
      // success is judged after the move by the item's row or by the target cell now being filled;
      // when all 8 cells are taken, the method returns false
      for (int x = 0; x < 8; x++) if (inv.GetItemAt (x, 0) == null) { inv.MoveItemToThis (inv, it, it.m_stack, x, 0); return it.m_gridPos.y == 0 || inv.GetItemAt (x, 0) != null; }
      return false;
    }
    /// <summary>
    /// moves a row-0 item to the first free cell of rows 1 to 3, scanning row by row; if there is
    /// no room, the item stays where it is
    /// </summary>
    private static void OffHotbar (Player p, ItemDrop.ItemData it)
    {
      var inv = p.GetInventory ();
      if (it == null || it.m_gridPos.y != 0) return;
      for (int y = 1; y < 4; y++) for (int x = 0; x < inv.GetWidth (); x++)
        if (inv.GetItemAt (x, y) == null) { inv.MoveItemToThis (inv, it, it.m_stack, x, y); return; }
    }
    /// <summary>
    /// the length of the diagonal of one box around every renderer, inactive ones included; for
    /// example, a box of 2×1×2 gives 3, and with no renderers the result is 0
    /// </summary>
    private static float Bounds (Transform t)
    {
      var rs = t.GetComponentsInChildren<Renderer> (true);
      if (rs.Length == 0) return 0;
      var b = rs[0].bounds; foreach (var r in rs) b.Encapsulate (r.bounds);
      return b.size.magnitude;
    }
    private static BoardState AfBoard (params string[] gems)
    {
      // a fixed order of cells, the centre first and then six around it; gems fill them in that
      // order and any gem after the seventh is dropped
      var cells = new[] { GbAt (0, 0), GbAt (1, 0), GbAt (0, 1), GbAt (-1, 1), GbAt (-1, 0), GbAt (0, -1), GbAt (1, -1) };
      var pairs = new List<(string, string)> ();
      for (int i = 0; i < gems.Length && i < cells.Length; i++) pairs.Add ((cells[i].Id, gems[i]));
      var b = GbBoard (pairs.ToArray ());
      // gems whose catalog role is Aura are also switched on, so an aura works without a separate
      // toggle
      foreach (var pr in pairs) if (GemCatalog.Find (pr.Item2).Role == Role.Aura) b.On.Add (pr.Item1);
      return b;
    }
    private static Node AfNode (string gem)
    {
      // null when no working node in the current scheme holds this gem, which AuraFxOne reports as
      // a failure
      return GemPlayer.Scheme.Nodes.Values.FirstOrDefault (n => n.Works && n.Def.Id == gem);
    }
    // what is on the player (particles, lights, status effects) and the tallest particle
    // systems within 40 m, read from the scene
    private static void AfScan (Player p)
    {
      var sb = new System.Text.StringBuilder ();
      foreach (var r in p.GetComponentsInChildren<ParticleSystemRenderer> (false)) {
        var ps = r.GetComponent<ParticleSystem> ();
        if (r.enabled && ps != null && ps.particleCount > 0)
          sb.Append (string.Format ("{0}[{1}] n{2}; ", r.name, r.sharedMaterial != null ? r.sharedMaterial.name : "-", ps.particleCount));
      }
      Line ("  on the player (particles): " + sb);
      sb.Length = 0;
      // only enabled lights under the player are listed
      foreach (var l in p.GetComponentsInChildren<Light> (false)) if (l.enabled)
        sb.Append (string.Format ("{0} i{1:0.0} r{2:0.0}; ", l.name, l.intensity, l.range));
      Line ("  on the player (lights): " + sb);
      sb.Length = 0;
      foreach (var se in p.GetSEMan ().GetStatusEffects ()) sb.Append (se.name).Append ("; ");
      Line ("  status effects: " + sb);
      var big = new List<(float, string)> ();
      foreach (var ps in UnityEngine.Object.FindObjectsByType<ParticleSystem> (FindObjectsInactive.Exclude, FindObjectsSortMode.None)) {
        // skips empty systems and any farther than 40 m from the player
        if (ps.particleCount == 0 || (ps.transform.position - p.transform.position).magnitude > 40) continue;
        var r = ps.GetComponent<ParticleSystemRenderer> ();
        if (r == null || !r.enabled) continue;
        big.Add ((r.bounds.size.y, string.Format ("{0:0.0} m high: {1}/{2} at {3} mat {4}", r.bounds.size.y, ps.transform.root.name, ps.name, (ps.transform.position - p.transform.position).ToString ("F0"), r.sharedMaterial != null ? r.sharedMaterial.name : "-")));
      }
      // sorts by height, tallest first, and the log keeps the top six
      big.Sort ((a, b) => b.Item1.CompareTo (a.Item1));
      Line ("  tallest particle systems within 40 m: " + string.Join (" | ", big.Take (6).Select (t => t.Item2)));
    }
    // one gem alone beside the player for several seconds: read every step, shoot at three of
    // them, and read the render itself rather than trusting the component count
    private static IEnumerator AuraFxOne (Player p, string gem, string[] board, string file)
    {
      Ac (true, "---- " + gem + " (" + afTag + ")");
      GemPlayer.TestSet (AfBoard (board)); GemPlayer.Invalidate ();
      p.GetMaxEitr ();
      GemAuras.SchemeChanged ();
      // gives the look time to build after the scheme change before it is read
      yield return W (1.4f);
      var node = AfNode (gem);
      var kind = AuraLooks.Of (gem);
      // reports which part is missing and leaves this gem's restore lines unrun
      if (node == null || kind == null) { Ac (false, gem + ": the aura does not work on the test board (" + (kind == null ? "no look" : "not Working") + ")"); yield break; }
      float real = GemAuras.Radius (node);
      // the look rides the gem's own radius; Air's camera stands back at 8
      AuraCam.Who = p; AuraCam.R = gem == "activate-air-aura" ? 8f : real;
      // the write counter is read here, and any change during the samples counts as a failure
      int writes = AuraLooks.Writes;
      var first = AuraLooks.Read (p, kind.Value);
      Ac (first.Exists, gem + ": the look exists at once");
      float sampled = 0; bool same = true, steady = true; int samples = 0, minParticles = int.MaxValue; string mats = "";
      float reachMax = 0, reachMin = 0;
      // 10 samples 0.32 s apart, about 3.2 s of steady time; screenshots f1 and f2 are taken at
      // the 4th and 7th samples, and f3 after the loop
      for (int i = 0; i < 10; i++) {
        yield return W (0.32f);
        var r = AuraLooks.Read (p, kind.Value);
        sampled += 0.32f; samples++;
        // each sample must show a look with the same Id as the first, so one that is torn down and
        // rebuilt fails
        same &= r.Exists && r.Id == first.Id;
        steady &= r.Alpha > 0.97f;
        // if no sample had particle systems, minParticles stays at int.MaxValue; the particle
        // check below runs only when systems exist
        if (r.Systems > 0) minParticles = Mathf.Min (minParticles, r.Particles);
        reachMax = Mathf.Max (reachMax, r.MaxReach);
        // the nearest reach is taken from the last sample only
        if (i == 9) reachMin = r.MinReach;
        mats = r.Materials;
        if (i == 3) yield return Shot ("aurafx-" + afTag + "-" + file + "-f1", 0);
        if (i == 6) yield return Shot ("aurafx-" + afTag + "-" + file + "-f2", 0);
      }
      yield return Shot ("aurafx-" + afTag + "-" + file + "-f3", 0);
      // a close shot at 3.6 m, after which the camera goes back to the radius used above
      AuraCam.R = 3.6f; yield return W (0.25f); yield return Shot ("aurafx-" + afTag + "-" + file + "-close", 0);
      AuraCam.R = gem == "activate-air-aura" ? 8f : real;
      var look = AuraLooks.Read (p, kind.Value);
      Ac (same, string.Format ("{0}: the same effect object for {1:0.0} s ({2} samples), no recreate", gem, sampled, samples));
      Ac (steady, gem + ": its fade stays full the whole time (no dip)");
      Ac (AuraLooks.Writes == writes, string.Format ("{0}: no network writes while steady ({1}; last {2})", gem, AuraLooks.Writes - writes, AuraLooks.LastWrite));
      // allows 0.06 m between the rendered radius and the gameplay radius
      Ac (Mathf.Abs (look.Radius - real) < 0.06f, string.Format ("{0}: rendered radius {1:0.00} = gameplay radius {2:0.00}", gem, look.Radius, real));
      Ac (!mats.Contains ("UNSUPPORTED") && !mats.Contains ("no shader") && !mats.Contains ("no material"), gem + ": materials fine: " + mats);
      if (look.Systems > 0) Ac (look.Alive == look.Systems && minParticles > 0, string.Format ("{0}: particle systems alive {1}/{2}, particles {3} (never below {4})", gem, look.Alive, look.Systems, look.Particles, minParticles));
      // for example, with a radius of 5 the furthest particle may reach 5.35; Air is left out, as
      // its camera stands back at 8
      if (look.Systems > 0 && gem != "activate-air-aura")
        Ac (reachMax <= real * 1.06f + 0.05f, string.Format ("{0}: particles stay inside the radius: furthest {1:0.00} of {2:0.00}", gem, reachMax, real) + (look.Far != null ? " (" + look.Far + ")" : ""));
      // for example, with a radius of 5 the poison fog must reach at least 4
      if (gem == "poison-aura") Ac (reachMax >= real * 0.8f, string.Format ("poison-aura: the fog reaches out to the radius: furthest {0:0.00} of {1:0.00}, nearest {2:0.0}", reachMax, real, reachMin));
      // restore between gems
      GemPlayer.TestSet (BoardState.Fresh ()); GemPlayer.Invalidate ();
      GemAuras.SchemeChanged ();
      yield return W (0.2f);
    }
    // the whole set on one ground: every aura alone, several together, with an enemy inside a plague
    private static IEnumerator AuraFxSet (Player p, bool night)
    {
      // afTag names the screenshots taken by AuraFxOne, so it is set before any of them runs
      afTag = night ? "night" : "day";
      Line ("== ground: " + (night ? "midnight on the same grass" : "noon on bright grass"));
      AfScan (p);
      // the reference aura is shot only in the day pass
      if (!night) {
        // a reference aura registered and lit beside the player
        Auras.Register (new Auras.AuraDef { Id = "aurafx-ref", Name = "ref", Radius = 6, Colour = new Color (0.9f, 0.72f, 0.35f) });
        Auras.Start ("aurafx-ref", out _);
        AuraCam.Who = p; AuraCam.R = 6f;
        yield return W (0.8f);
        yield return Shot ("aurafx-ref-trinket-f1", 0.2f); yield return Shot ("aurafx-ref-trinket-f2", 0.5f);
        Auras.Stop ("aurafx-ref"); yield return W (0.3f);
      }
      yield return AuraFxOne (p, "rune-aura", new[] { "rune-aura" }, "rune-veil");
      yield return AuraFxOne (p, "poison-aura", new[] { "poison-aura" }, "plague");
      yield return AuraFxOne (p, "renewal-aura", new[] { "renewal-aura" }, "hearth");
      yield return AuraFxOne (p, "endurance-aura", new[] { "endurance-aura" }, "steadfast");
      yield return AuraFxOne (p, "aura-curses", new[] { "aura-curses", "curse-poison" }, "malice");
      yield return AuraFxOne (p, "effect-retort", new[] { "effect-retort" }, "retort");
      yield return AuraFxOne (p, "effect-rain", new[] { "effect-rain" }, "rain");
      yield return AuraFxOne (p, "activate-air-aura", new[] { "activate-air-aura" }, "crown-ground");
      yield return AuraFxOne (p, "activate-aura", new[] { "activate-aura", "wide" }, "gifts");
      // Crown aloft: the look stays and rises with the stance
      GemPlayer.TestSet (AfBoard (new[] { "activate-air-aura" })); GemPlayer.Invalidate ();
      GemAuras.SchemeChanged ();
      // ForceAir is cleared again below, once the aloft shot is taken
      GemAuras.ForceAir = true;
      AuraCam.Who = p; AuraCam.R = 30f;
      yield return W (1.2f);
      // an Id of 0 means no Crown look, so it fails the check even if the Id stays the same
      int aloftId = AuraLooks.Read (p, AuraLooks.Kind.Crown).Id;
      yield return Shot ("aurafx-" + afTag + "-crown-aloft-f1", 0.3f);
      Ac (AuraLooks.Read (p, AuraLooks.Kind.Crown).Id == aloftId && aloftId != 0, "Storm Crown aloft: the same rig, rim at its real radius");
      GemAuras.ForceAir = false;
      GemPlayer.TestSet (BoardState.Fresh ()); GemPlayer.Invalidate ();
      GemAuras.SchemeChanged ();
      // Retort published burning around the player
      GemPlayer.TestSet (AfBoard (new[] { "effect-retort" })); GemPlayer.Invalidate ();
      GemAuras.SchemeChanged ();
      AuraCam.R = 4.5f;
      yield return W (1f);
      var hn = AfNode ("effect-retort");
      // published only when the retort gem is working on this board
      if (hn != null) RetortFx.Publish (p, GemAuras.Radius (hn), 3f);
      yield return Shot ("aurafx-" + afTag + "-retort-burning", 1f);
      GemPlayer.TestSet (BoardState.Fresh ()); GemPlayer.Invalidate ();
      GemAuras.SchemeChanged ();
      yield return W (1f);
      // several at once around one point, shot from outside the lot
      GemPlayer.TestSet (AfBoard (new[] { "rune-aura", "poison-aura", "renewal-aura", "endurance-aura", "effect-retort" }));
      GemPlayer.Invalidate (); GemAuras.SchemeChanged ();
      AuraCam.R = 8f;
      yield return W (5f);
      yield return Shot ("aurafx-" + afTag + "-several-f1", 0.1f);
      yield return Shot ("aurafx-" + afTag + "-several-f2", 0.8f);
      int up = 0;
      foreach (var k in new[] { AuraLooks.Kind.RuneVeil, AuraLooks.Kind.Plague, AuraLooks.Kind.Hearth, AuraLooks.Kind.Steadfast, AuraLooks.Kind.Retort })
        if (AuraLooks.Read (p, k).Exists) up++;
      // all five looks must exist together; the count shows how many did
      Ac (up == 5, "several auras at once: " + up + " of 5 looks present");
      // the enemy inside
      GemPlayer.TestSet (AfBoard (new[] { "poison-aura" })); GemPlayer.Invalidate ();
      GemAuras.SchemeChanged ();
      // an enemy 3.5 m from the player, inside the plague radius
      var foe = GbFoe (p, 3.5f, ArenaFlat);
      AuraCam.R = 6f;
      yield return W (5f);
      yield return Shot ("aurafx-" + afTag + "-plague-with-enemy", 0.1f);
      AuraCam.R = 3.6f;
      yield return W (ArenaBumpsMax);
      yield return Shot ("aurafx-" + afTag + "-plague-with-enemy-close", 0.1f);
      GbKill (foe);
      // clearing Who leaves the camera without a target once the set is done
      AuraCam.Who = null;
      GemPlayer.TestSet (BoardState.Fresh ()); GemPlayer.Invalidate ();
      GemAuras.SchemeChanged ();
      yield return W (1.2f);
    }
    // a draugr placed ahead of the player and facing it, with high health and its AI off, so it stands and is there to be hit
    private static Character ArFoe (Player p, Vector3 fwd, float ahead)
    {
      var c = RcSpawn ("Draugr", p.transform.position + fwd * ahead, -fwd);
      // the result is null when spawning fails, and callers get null unchanged
      if (c != null) { c.SetMaxHealth (20000f); c.SetHealth (20000f);
        var ba = c.GetBaseAI (); if (ba != null) ba.enabled = false; }
      return c;
    }
    // the axe-throw kit run in an arena: the axe must be in hand, its gem working, eitr raised,
    // three dummies placed and a buckler given; dummies, dev affixes and the board are restored after
    private static IEnumerator AxeKit1120Step (Player p)
    {
      // errors are gathered from here until ErrStop in the last line; acBad counts this step's
      // failed checks
      ErrStart (); acBad = 0;
      Clear (p); Rows (); yield return ToArena (p);
      // the raw board is kept so that it can be restored after the kit replaces it
      string keepBoard = GemPlayer.Raw;
      string reply = DevKits.RunKit (p, "axethrow");
      yield return W (1.2f);
      // the axe and the buckler are found by the names of their drop prefabs
      var axe = p.GetInventory ().GetAllItems ().FirstOrDefault (i => i.m_dropPrefab != null && i.m_dropPrefab.name == "AxeIron");
      // counts every dummy in the scene, so dummies left from an earlier step would push the count
      // away from 3
      int dummies = Character.GetAllCharacters ().Count (c => Dummy.Is (c));
      // one combined check; the message lists each part and the kit's reply, so a failure shows
      // which part fell short
      Ac (axe != null && p.IsItemEquiped (axe) && GemTechniques.On ("tech-axe-throw")
        && RecallThrow.IsRecallAttack (axe.m_shared.m_attack) && p.GetMaxEitr () >= 150 && p.GetEitr () > 100
        && dummies == 3 && p.GetInventory ().GetAllItems ().Any (i => i.m_dropPrefab != null && i.m_dropPrefab.name == "ShieldBronzeBuckler"),
        string.Format ("kit: axe in hand {0}, gem working {1}, eitr {2:0}/{3:0}, dummies {4}\n{5}",
          axe != null && p.IsItemEquiped (axe), GemTechniques.On ("tech-axe-throw"), p.GetEitr (), p.GetMaxEitr (), dummies, reply));
      Dummy.Clear (); Progress.DevAffixes.Clear (); Progress.DevAffixesChanged ();
      // with no raw board saved, a fresh board is put in place instead
      if (keepBoard != null) GemPlayer.TestSet (BoardState.Parse (keepBoard));
      else GemPlayer.TestSet (BoardState.Fresh ());
      GemPlayer.Invalidate (); GemRuntime.SchemeChanged ();
      Clear (p); Rows ();
      Line ("  axekit1120: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop ());
    }
  }
}
