/*
 * Photographs every entrance variant of the dungeon gate in each listed biome and checks the Ash
 * theme's cliff materials, counting shots and problems. For each biome the coroutine teleports the
 * player to the nearest known site and finds dry ground nearby. It then spawns and sets up each
 * variant, frames day, night and courtyard shots from free camera spots, and destroys the gate
 * again. HUD, game camera, player body and forced time of day are overridden while it runs and
 * restored per biome and in the finally block. The return teleport and god-mode reset follow that
 * block.
 */
using System; using System.Collections; using System.Collections.Generic; using System.IO; using System.Linq; using PassiveTree.Encounters; using BepInEx; using Jotunn.Managers; using UnityEngine; using Debug = UnityEngine.Debug;

namespace PassiveTree { public static partial class SelfTest {
 /// <summary>
 /// A coroutine that yields waits between steps; ErrStart here is paired with ErrStop in the
 /// closing summary line.
 /// </summary>
 static IEnumerator HmEntrancesStep(Player p) { ErrStart(); int shots = 0, probs = 0; Clear(p); p.SetGodMode(true); var cam = Camera.main;
  // Captures the HUD flag, debug time-of-day settings and start position so the finally block and
  // the closing teleport can put them back.
  var gc = GameCamera.instance; bool hudHidden = Hud.instance != null && Hud.instance.m_userHidden; var env = EnvMan.instance; bool todWas = env != null && env.m_debugTimeOfDay; float todT = env != null ? env.m_debugTime : 0.5f; var body = p.m_visual; var home = p.transform.position; string dir = Path.Combine(HmLookDir, "entrances"); Encounters.Halls.HallsGate home2 = null;
  // Old jpgs are deleted so the folder holds only this run's frames.
  if (Directory.Exists(dir)) foreach (var f in Directory.GetFiles(dir, "*.jpg")) File.Delete(f);
  try {
   // Forcing clear weather and debug time 0.5 keeps lighting the same in every biome; 0.5 is also
   // the time used for the day frame.
   if (env != null) { env.m_debugTimeOfDay = true; env.m_debugTime = 0.5f; env.SetForceEnvironment("Clear"); }
   var sites = Encounters.Halls.HallsGate.KnownSites(); var biomes = new Heightmap.Biome[] { Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth };
   foreach (var biome in biomes) { var theme = Encounters.Halls.HallsDefs.ThemeOf(biome); string key = Encounters.Halls.HallsDefs.ThemeKey(theme);
    // Only variants 'a' and 'b' of the Watch entrance are tried, and only those that exist; a
    // theme with none is skipped without counting a problem.
    var entries = new List<char> { 'a', 'b' }.Where(e => Encounters.Halls.HallsRooms.Exists(Encounters.Halls.HallsRooms.NameOf(Encounters.Halls.HallsRooms.Kind.Entrance, theme, Encounters.Halls.Trial.Watch, e))).ToList();
    if (entries.Count == 0) { Line("  " + key + ": no entrance of the new contract yet - skipped"); continue; }
    // Takes the site of this biome closest to the start position; a biome with no site counts as a
    // problem.
    var site = sites.Where(s => s.Biome == biome).OrderBy(s => Vector3.Distance(home, s.Pos)).FirstOrDefault(); if (site == null) { Line("  ! " + key + ": no entrance site of this biome in the world"); probs++; continue; }
    var snap = site.Pos + new Vector3(32f, 0f, 0f);
    // The snap point lies 32 units along x from the site; teleport is retried up to 40 × 0.25 s,
    // then the zone gets up to 120 × 0.5 s to load.
    for (int tries = 0; tries < 40 && !p.TeleportTo(snap + Vector3.up * 2f, Quaternion.identity, true); tries++) yield return W(0.25f);
    for (int t = 0; t < 120 && (p.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(snap)); t++) yield return W(0.5f);
    yield return W(2f);
    // look around the site for ground above the water to build on
    var rnd = new System.Random(key.GetHashCode()); float water = ZoneSystem.instance.m_waterLevel; Vector3? spot = null;
    // The random source is seeded from the theme key, and the offsets are tried in order; the
    // first ground found more than 0.5 above water level is used.
    foreach (var o in new[] { Vector3.zero, new Vector3(0, 0, 32), new Vector3(-64, 0, 0), new Vector3(0, 0, -32), new Vector3(-32, 0, 32) }) {
     var f = Encounter.Ground(snap + o, 30f, 8f, 60, rnd, 1.6f, 0f, false);
     if (f != null && f.Value.y > water + 0.5f) { spot = f; break; }
    }
    // Fallback uses raw terrain height at the snap point, which may lie below water.
    if (spot == null) { var alt = snap; alt.y = WorldGenerator.instance.GetHeight(alt.x, alt.z); spot = alt; Line("  " + key + ": no flat spot near the site - shot on the slope at " + alt); }
    // Non-player characters within 60 units of the spot are destroyed so they cannot appear in
    // frames.
    foreach (var c in Character.GetAllCharacters().ToList()) if (c != null && !c.IsPlayer() && Vector3.Distance(c.transform.position, spot.Value) < 60f) ZNetScene.instance.Destroy(c.gameObject);
    if (Hud.instance != null) Hud.instance.m_userHidden = true; if (gc != null) gc.enabled = false; ShowMessages(false); if (body != null) body.SetActive(false);
    foreach (var gateSide in entries) {
     // Gives names like key-a-day.jpg.
     string Shot(string when) => Path.Combine(dir, key + "-" + gateSide + "-" + when + ".jpg");
     home2 = Encounters.Halls.HallsGate.SpawnAt(spot.Value, 0f);
     // Side 'b' maps to variant 1, anything else to 0.
     home2.Setup(theme, gateSide == 'b' ? 1 : 0, "shot-" + key + "-" + gateSide);
     yield return W(1.5f);
     var ruin = Encounters.Halls.HallsRooms.Get(Encounters.Halls.HallsRooms.Kind.Entrance, theme, Encounters.Halls.Trial.Watch, gateSide);
     var tr = home2.transform;
     Vector3 At(Vector3 v) => tr.TransformPoint(v);
     Encounters.Halls.HallsRun.Place(p, At(new Vector3(0f, 0.5f, -26f)));
     yield return W(1f);
     // World position of the ruin's "gate" anchor; both cameras aim their clear view at it.
     var link = At(ruin.Anchor("gate", new Vector3(0f, 1.4f, 0f)));
     List<Renderer> saved = null; var gs = ruin.SizeOf("gate", 0);
     var col = home2.GetComponent<BoxCollider>();
     // FreeCamera gives null when it finds no spot, with the reason in the out string that is
     // logged next.
     string why1; var dayCam = FreeCamera(tr, col, new Vector3(-6f, 2.4f, -22f), new Vector3(0f, 3.5f, 0f), link, out why1);
     string why2; var courtCam = FreeCamera(tr, col, new Vector3(-0.8f, 2f, -8f), new Vector3(0f, 2.3f, 0f), link, out why2);
     Line("  " + key + "-" + gateSide + " camera: day/night " + why1 + "; court " + why2);
     var at = At(new Vector3(0f, 3.5f, 0f)); var near = At(new Vector3(0f, 2.3f, 0f));
     string why = null;
     if (dayCam == null || courtCam == null) { Line("  ! " + key + "-" + gateSide + ": no free camera spot - frames not taken"); probs++; }
     else {
      if (env != null) { env.m_debugTime = 0.5f; yield return W(1.5f); }
      // The renderers ClearView changes are reused for both day and night, since both frames share
      // one camera, and are restored after the night frame.
      saved = ClearView(tr, dayCam.Value, link);
      yield return HmShot(cam, dayCam.Value, at, Shot("day"), 55f, tex => { if (tex == null) why = "no frame"; });
      shots++;
      if (why != null) { Line("  ! " + key + "-" + gateSide + " day: " + why); probs++; }
      // 0.9583333 is the night setting; the 2 s wait lets the lighting settle before the frame.
      if (env != null) { env.m_debugTime = 0.9583333f; yield return W(2f); }
      why = null;
      yield return HmShot(cam, dayCam.Value, at, Shot("night"), 55f, tex => { if (tex == null) why = "no frame"; });
      shots++; Restore(saved);
      if (why != null) { Line("  ! " + key + "-" + gateSide + " night: " + why); probs++; } why = null;
      saved = ClearView(tr, courtCam.Value, link);
      yield return HmShot(cam, courtCam.Value, near, Shot("court"), 55f, tex => { if (tex == null) why = "no frame"; });
      shots++; Restore(saved);
      if (why != null) { Line("  ! " + key + "-" + gateSide + " court: " + why); probs++; } saved = null;
     }
     if (env != null) env.m_debugTime = 0.5f;
     // Ash theme: every cliff_ashlands8 renderer of the entrance must draw with a working shader, not the error shader.
     if (theme == Encounters.Halls.Theme.Ash) {
      var cliffs = home2.GetComponentsInChildren<Renderer>(true).Where(r => r != null && r.name.Contains("cliff_ashlands8")).ToList();
      if (cliffs.Count == 0) Line("  ash-" + gateSide + ": no cliff_ashlands8 renderer in the built entrance");
      // Materials are grouped by shader name, with AgNone standing in for a null shader, so each
      // distinct shader is logged once with its count.
      foreach (var set in cliffs.SelectMany(r => r.sharedMaterials).Where(m => m != null).GroupBy(m => m.shader != null ? m.shader.name : AgNone)) {
       var mat = set.First(); var col2 = mat.HasProperty("_Color") ? (Color)mat.GetColor("_Color") : Color.white;
       bool broken = set.Key.Contains("InternalErrorShader") || set.Key == AgNone;
       Line("  ash-" + gateSide + " cliff_ashlands8: shader '" + set.Key + "' x" + set.Count() + ", material '" + mat.name + "', colour " + col2 + (broken ? " - BROKEN (pink/black)" : ""));
       if (broken) probs++;
      }
     }
     // Each variant's gate is destroyed before the next one is spawned at the same spot.
     ZNetScene.instance.Destroy(home2.gameObject); home2 = null;
     yield return W(0.5f);
    }
    if (body != null) body.SetActive(true); if (gc != null) gc.enabled = true;
   }
  } finally {
   // Reached when the loop ends early, so a half-finished gate does not stay in the world.
   if (home2 != null) ZNetScene.instance.Destroy(home2.gameObject);
   if (env != null) { env.m_debugTimeOfDay = todWas; env.m_debugTime = todT; env.SetForceEnvironment(""); }
   if (Hud.instance != null) Hud.instance.m_userHidden = hudHidden; if (gc != null) gc.enabled = true; if (body != null) body.SetActive(true);
   ShowMessages(true);
  }
  // The return teleport sits after the try block because C# allows no yield inside finally.
  for (int tries = 0; tries < 40 && !p.TeleportTo(home + Vector3.up * 1f, Quaternion.identity, true); tries++) yield return W(0.25f);
  for (int t = 0; t < 80 && p.IsTeleporting(); t++) yield return W(0.5f);
  p.SetGodMode(false);
  Line($"  {shots} shots in {dir}"); Line("  hmapentrances: " + (probs == 0 ? "OK" : probs + " problem(s)"));
  Line("  errors: " + ErrStop());
 }
 }}
