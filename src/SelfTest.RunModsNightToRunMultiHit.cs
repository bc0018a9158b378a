/*
 * Two coroutine self-tests that stage scenes in the running game and log what they measure.
 * RunModsNight searches rings around the character for a flat Black Forest clearing and teleports
 * there. It raises a pack of modded shamans, then forces the debug time of day to midnight and
 * noon and samples ModGlow values from a close and a far camera, checking thresholds and taking
 * shots. Afterwards it destroys what it spawned and restores the camera, HUD, environment, depth
 * of field and post effects it changed. RunMultiHit logs MultiHitTargets.Divisor for made-up hit
 * lists, then swings a club six times at a boar, first with walls behind it and then without, and
 * logs the health lost.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree {
  public static partial class SelfTest {
        // Closure state of the local checks below, as the decompiler split them out.
        private struct hy { public UnityEngine.Vector3 at; }
    // Mods at night: a pack of affixed shamans in a Black Forest clearing, looked at by
    // midnight and by noon, close and far. Warnings and harmful areas must stay readable
    // in the dark; by day, close up, an effect is left untouched.
    static IEnumerator RunModsNight(Player p) {
      // ErrStart is paired with ErrStop at the very end, whose result is logged, so the whole run
      // sits between the two calls.
      ErrStart();
      // st.bad starts at zero and the closing summary reports it as the problem count, so every
      // check goes through fzu with st by reference.
      bcf st = default(bcf);
      st.bad = 0;
      var made = new List<GameObject>();
      GameCamera gameCam = GameCamera.instance;
      Camera cam = Camera.main;
      EnvMan env = EnvMan.instance;
      GameObject hudRoot = Hud.instance != null ? Hud.instance.m_rootObject : null;
      bool hudWas = hudRoot != null && hudRoot.activeSelf;
      float fovWas = cam != null ? cam.fieldOfView : 65f;
      p.SetGodMode(true);
      Clear(p);
      // The private depth-of-field behaviour is read through Harmony's Traverse, and its enabled
      // state is kept in dofWas for the restore at the end.
      Behaviour dof = CameraEffects.instance != null ? Traverse.Create(CameraEffects.instance).Field("m_dof").GetValue<Behaviour>() : null;
      bool dofWas = dof != null && dof.enabled;
      if (dof != null) dof.enabled = false;
      Traverse profile = CameraEffects.instance != null ? Traverse.Create(CameraEffects.instance).Field("m_postProcessing").Field("profile") : null;
      var postWas = new Dictionary<string, bool>();
      if (profile != null) {
        // Each effect is touched only if the profile exposes an enabled property. Its old value
        // goes into postWas first, so the restore puts back exactly the effects that were switched
        // off.
        foreach (string f in new[] { "depthOfField", "motionBlur" }) {
          Traverse enabled = profile.Field(f).Property("enabled");
          if (enabled.PropertyExists()) {
            postWas[f] = enabled.GetValue<bool>();
            enabled.SetValue(false);
          }
        }
      }

      // A flat Black Forest spot, searched in rings around the character.
      WorldGenerator wg = WorldGenerator.instance;
      // Without a ZoneSystem the water level falls back to 30.
      float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
      Vector3? spot = null;
      Vector3 from = p.transform.position;
      // Rings grow from 200 up to just under 4000, and both loops stop as soon as a spot is found.
      for (float radius = 200f; radius < 4000f && !spot.HasValue; radius += SweepRadius) {
        for (int k = 0; k < 40 && !spot.HasValue; k++) {
          float angle = k * Mathf.PI * 2f / SweepRadius;
          float x = from.x + Mathf.Cos(angle) * radius;
          float z = from.z + Mathf.Sin(angle) * radius;
          Vector3 at = new Vector3(x, 0f, z);
          at.y = wg.GetHeight(x, z);
          // A point is rejected if it lies less than 4 above water, is not Black Forest, or is not
          // in forest.
          if (!(at.y < water + 4f) && wg.GetBiome(x, z, LumClipMax, false) == Heightmap.Biome.BlackForest && WorldGenerator.InForest(at)) {
            float slope = 0f;
            // Slope is the largest height difference to eight points 14 units away, spaced 45
            // degrees apart. For example, a worst difference of 3.2 is under 4 and is accepted.
            for (int s = 0; s < 8; s++) {
              float side = s * Mathf.PI / 4f;
              slope = Mathf.Max(slope, Mathf.Abs(wg.GetHeight(x + Mathf.Cos(side) * 14f, z + Mathf.Sin(side) * 14f) - at.y));
            }
            if (slope < 4f) spot = at;
          }
        }
      }
      if (spot.HasValue) {
        p.TeleportTo(spot.Value + Vector3.up * 1.5f, Quaternion.identity, true);
        // Waits up to 60 seconds in 0.25-second steps until the teleport ends and the zone is
        // loaded, then 5 seconds more before logging.
        for (float waited = 0f; waited < 60f && (p.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(spot.Value)); waited += 0.25f)
          yield return W(0.25f);
        yield return W(5f);
        Line("  forest spot " + spot.Value.ToString("F0") + " (" + wg.GetBiome(spot.Value).ToString() + ", forest factor " + WorldGenerator.GetForestFactor(spot.Value).ToString("0.00") + ")");
      } else {
        Line("  ! no Black Forest found nearby - the scene stays where the character stands");
      }

      if (env != null) {
        // Debug time of day is switched on with 0.5, the same value the noon pass uses, and a mist
        // environment is forced; both are undone during cleanup.
        env.m_debugTimeOfDay = true;
        Traverse.Create(env).Field("m_debugTime").SetValue(0.5f);
        env.SetForceEnvironment("DeepForest Mist");
      }
      Vector3 here = p.transform.position;
      here.y = TgGround(here);
      // Fixed world axes lay the scene out the same way whatever the character is facing.
      st.fwd = Vector3.forward;
      st.right = Vector3.right;
      Move(p, here + Vector3.up * 0.3f);
      st.pack = here + st.fwd * 11f;
      st.pack.y = TgGround(st.pack);
      RarityMods.Mod[] mods = {
        RarityMods.Mod.Deathward, RarityMods.Mod.Totemic, RarityMods.Mod.Totemic | RarityMods.Mod.Deathward,
        RarityMods.Mod.Reeking, RarityMods.Mod.Warcaller | RarityMods.Mod.Bloodcaller, RarityMods.Mod.Magmatic };
      st.mobs = new List<Character>();
      // Six shamans stand on a 1.5 circle around the pack centre, 60 degrees apart. For w = 1 the
      // offset is about 0.75 along right and 1.3 along forward.
      for (int w = 0; w < mods.Length; w++) {
        float angle = w * Mathf.PI * 2f / mods.Length;
        Vector3 at = st.pack + (st.right * Mathf.Cos(angle) + st.fwd * Mathf.Sin(angle)) * 1.5f;
        at.y = TgGround(at);
        Character mob = TgMob(made, "Greydwarf_Shaman", at, -st.fwd, mods[w]);
        if (mob != null) {
          // A health of 100000 keeps them standing through the whole test.
          EnemyDifficulty.SetScaledMaxHealth(mob, 100000f);
          mob.SetHealth(100000f);
          st.mobs.Add(mob);
        }
      }
      fzu(st.mobs.Count == mods.Length, "the pack stands: " + st.mobs.Count.ToString(), ref st);
      foreach (Character mob in st.mobs) {
        MonsterAI ai = mob.GetBaseAI() as MonsterAI;
        if (ai != null) ai.m_targetCreature = p;
      }
      yield return W(1f);
      // Waits up to 40 half-second steps (20 seconds) until mobs 1 and 2, the two carrying
      // Totemic, each have totems. The Count check comes first so the index reads stay in range.
      for (int i = 0; i < 40 && (st.mobs.Count < 3 || RarityMods3.TotemsOf(st.mobs[1]) == 0 || RarityMods3.TotemsOf(st.mobs[2]) == 0); i++)
        yield return W(0.5f);
      // Totems go into made so that cleanup removes them as well.
      foreach (RarityMods3.Totem totem in RarityMods3.Totem.All)
        if (totem != null) made.Add(totem.gameObject);
      yield return W(0.5f);
      Line("  totems up: " + RarityMods3.Totem.All.Count.ToString() + ", Greydwarf_Shaman radius " + (st.mobs.Count <= 0 ? "?" : st.mobs[0].GetRadius().ToString("0.0")));

      // The game camera and the HUD are switched off for the shots and switched back on at the
      // end.
      if (gameCam != null) gameCam.enabled = false;
      if (hudRoot != null) hudRoot.SetActive(false);
      if (cam == null) {
        Line("  ! no camera");
      } else {
        string[] times = { "midnight", "noon" };
        float[] dayTimes = { LumClipMax, 0.5f };
        for (int n = 0; n < 2; n++) {
          if (env != null) Traverse.Create(env).Field("m_debugTime").SetValue(dayTimes[n]);
          // Loops over a copy of All, so the loop does not depend on All staying unchanged while
          // Release runs. Only telegraphs that follow nothing are released before each time-of-day
          // pass.
          foreach (GroundTelegraph tg in GroundTelegraph.All.ToArray())
            if (tg != null && tg.Follows == null) tg.Release();
          fzv(ref st);
          yield return W(3.5f);
          foreach (var (view, dist) in new[] { ("close", 8.5f), ("far", 42f) }) {
            // The far view, past 20 units, uses a slightly lower lift, 0.28 against 0.34.
            TgCam(st.pack + Vector3.up * 1.1f, -st.fwd * 1f + Vector3.up * (dist > 20f ? 0.28f : 0.34f), dist, 55f);
            yield return W(0.4f);
            Vector3 mid = st.pack + Vector3.up * 1.1f;
            float effect = ModGlow.Of(mid, GlowKind.Effect, ArenaFlat, 0f);
            float area = ModGlow.Of(mid, GlowKind.Area, 3f, 0f);
            float warn = ModGlow.Of(mid, GlowKind.Warn, 3f, 0f);
            float beacon = ModGlow.Of(mid, GlowKind.Beacon, 0.5f, 0f);
            // The alone sample is taken 3 ahead and 2 to the right of the camera, away from the
            // pack.
            float alone = ModGlow.Of(cam.transform.position + cam.transform.forward * 3f + cam.transform.right * 2f, GlowKind.Effect, 0.5f, 0f);
            Line(string.Format("  {0} {1}: darkness {2:0.00}, sun {3:0.00}, ambient {4:0.00}; effect {5:0.00}, area {6:0.00}, warn {7:0.00}, beacon {8:0.00}, alone near camera {9:0.00}",
              times[n], view, ModGlow.Darkness, env != null && env.m_dirLight != null ? env.m_dirLight.intensity : 0f,
              RenderSettings.ambientLight.r, effect, area, warn, beacon, alone));
            // Midnight checks run for both views; noon checks run only for the close view.
            if (n == 0) {
              fzu(ModGlow.Darkness > LumShare, "midnight is dark for the rule: " + ModGlow.Darkness.ToString("0.00"), ref st);
              fzu(effect <= 0.3f, "an ordinary effect dims at midnight: " + effect.ToString("0.00"), ref st);
              // The thresholds sit just under 0.55 and 0.35, so a value exactly at the floor still
              // passes.
              fzu(warn >= 0.549f, "a warning stays readable at midnight (floor): " + warn.ToString("0.00"), ref st);
              fzu(area >= 0.349f, "a harmful area stays visible at midnight (floor): " + area.ToString("0.00"), ref st);
            } else if (view == "close") {
              fzu(ModGlow.Darkness < 0.05f, "noon is day for the rule: " + ModGlow.Darkness.ToString("0.00"), ref st);
              fzu(alone >= 0.995f, "by day, close, alone: untouched (1.00), got " + alone.ToString("0.00"), ref st);
            }
            yield return Shot("mods-" + times[n] + "-" + view, 0.3f);
          }
          // A fire burst of radius 4 is set off 5 units to the pack's right, and then a close shot
          // is taken.
          if (st.mobs.FirstOrDefault() != null)
            RarityMods2.Visual.Explode(st.pack + st.right * 5f, 4f, RarityMods2.Element.Fire);
          TgCam(st.pack + Vector3.up * 1.1f, -st.fwd * 1f + Vector3.up * 0.34f, 8.5f, 55f);
          yield return Shot("mods-" + times[n] + "-burst", 0.25f);
          yield return W(ArenaFlat);
        }
      }

      // Everything made is removed, everything changed is put back.
      foreach (GameObject o in made) {
        if (o == null) continue;
        ZNetView nv = o.GetComponent<ZNetView>();
        if (nv != null && nv.IsValid()) {
          nv.ClaimOwnership();
          ZNetScene.instance.Destroy(o);
        } else {
          UnityEngine.Object.Destroy(o);
        }
      }
      // Renderers listed in tgHidden are shown again and the list is emptied.
      foreach (Renderer hidden in tgHidden)
        if (hidden != null) hidden.enabled = true;
      tgHidden.Clear();
      if (gameCam != null) gameCam.enabled = true;
      if (cam != null) cam.fieldOfView = fovWas;
      if (hudRoot != null) hudRoot.SetActive(hudWas);
      if (env != null) {
        env.m_debugTimeOfDay = false;
        env.SetForceEnvironment("");
      }
      if (dof != null) dof.enabled = dofWas;
      // profile is not null here, because postWas only gets entries when it exists.
      foreach (KeyValuePair<string, bool> kv in postWas)
        profile.Field(kv.Key).Property("enabled").SetValue(kv.Value);
      Line("  modsnight: " + (st.bad == 0 ? "OK" : st.bad.ToString() + " problem(s)"));
      Line("  errors: " + ErrStop());
    }

    // The multi-hit split: first the divisor for made-up hit lists, then a real club swing
    // into a boar, three times with walls behind it and three times without.
    static IEnumerator RunMultiHit(Player p) {
      hy st = default(hy);
      // st.at is placed 6 units ahead of the character before the gbe calls, which receive st by
      // reference.
      st.at = p.transform.position + p.transform.forward * 6f;
      GameObject boar = gbe("Boar", Vector3.zero, ref st);
      GameObject boar2 = gbe("Boar", Vector3.right * 2f, ref st);
      var walls = new List<GameObject> {
        gbe("stone_wall_1x1", Vector3.forward * 2f, ref st),
        gbe("stone_wall_1x1", Vector3.forward * 3f, ref st),
        gbe("stone_wall_1x1", Vector3.forward * 4f, ref st) };
      GameObject rock = gbe("rock4_copper", Vector3.left * 4f, ref st);
      GameObject tree = gbe("Beech1", Vector3.back * 4f, ref st);
      yield return new WaitForSecondsRealtime(0.5f);

      var oneBoar = new List<Attack.HitPoint> { gbf(boar) };
      foreach (GameObject wall in walls) oneBoar.Add(gbf(wall));
      var twoBoars = new List<Attack.HitPoint> { gbf(boar), gbf(boar2), gbf(walls[0]) };
      var statics = new List<Attack.HitPoint> { gbf(tree), gbf(rock), gbf(walls[1]) };
      // The expected figures are only printed beside the result; nothing here is counted as a
      // failure.
      Line(string.Format("  one boar + 3 walls: divisor {0:0.##} (expected 3 - vanilla split)", MultiHitTargets.Divisor(null, oneBoar)));
      Line(string.Format("  two boars + wall: divisor {0:0.##} (expected 2.25 - vanilla split)", MultiHitTargets.Divisor(null, twoBoars)));
      Line(string.Format("  tree + rock + wall: divisor {0:0.##} (expected 2.25 - vanilla split; slams alone never split)", MultiHitTargets.Divisor(null, statics)));
      // The props are destroyed before the real swing test begins.
      foreach (GameObject o in new[] { boar, boar2, rock, tree }.Concat(walls))
        if (o != null) ZNetScene.instance.Destroy(o);

      Clear(p);
      ItemDrop.ItemData club = Give(p, "Club");
      p.EquipItem(club, true);
      Vector3 fwd = p.transform.forward;
      // Flattening forward keeps the boar and the walls level even when the character looks up or
      // down.
      fwd.y = 0f;
      fwd.Normalize();
      Character target = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), p.transform.position + fwd * 1.6f, Quaternion.identity).GetComponent<Character>();
      // With 10000 health the boar survives all six swings.
      target.SetMaxHealth(10000f);
      target.SetHealth(10000f);
      var blockers = new List<GameObject>();
      // Three walls stand 2.4 ahead, offset -1.1, 0 and 1.1 sideways, and face along forward.
      for (int k = 0; k < 3; k++)
        blockers.Add(UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("stone_wall_1x1"),
          p.transform.position + fwd * 2.4f + Vector3.Cross(Vector3.up, fwd) * (k - 1) * 1.1f, Quaternion.LookRotation(fwd)));
      yield return new WaitForSecondsRealtime(1f);

      Calm(new List<Character> { target });
      p.SetLookDir(fwd, 0f);
      var lost = new List<float>();
      for (int i = 0; i < 6; i++) {
        // Swings 0 to 2 hit with the walls in place. Before swing 3 the walls are removed, with
        // half a second for the scene to settle.
        if (i == 3) {
          foreach (GameObject b in blockers)
            if (b != null) ZNetScene.instance.Destroy(b);
          yield return new WaitForSecondsRealtime(0.5f);
        }
        float before = target.GetHealth();
        // LastHits is reset to -1, so a -1 in the log shows the split never ran during this swing.
        // The 1.6-second wait lets the swing land.
        MultiHitTargets.LastHits = -1;
        p.StartAttack(target, false);
        yield return new WaitForSecondsRealtime(1.6f);
        lost.Add(before - target.GetHealth());
        // The game figure is max(1, LastHits) times 0.75. For example, 4 objects struck gives 3,
        // and -1 gives 0.75.
        if (i == 0)
          Line(string.Format("  real club swing, walls behind: objects struck {0}, divisor {1:0.##} (game: {2:0.##}; -1 = the split never ran)",
            MultiHitTargets.LastHits, MultiHitTargets.LastDivisor, Mathf.Max(1, MultiHitTargets.LastHits) * 0.75f));
      }
      Line(string.Format("  boar lost: with walls {0:0.0}/{1:0.0}/{2:0.0}, without {3:0.0}/{4:0.0}/{5:0.0}",
        lost[0], lost[1], lost[2], lost[3], lost[4], lost[5]));
      // The boar and any walls still present are removed.
      ZNetScene.instance.Destroy(target.gameObject);
      foreach (GameObject b in blockers)
        if (b != null) ZNetScene.instance.Destroy(b);
    }
  }
}
