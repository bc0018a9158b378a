/*
 * Runs live, in-world checks for three features: a great rune at a sunken crypt's gate, dry-land
 * placement on coasts where the world generator's height and the built terrain disagree, and
 * execute hits against greydwarves of each rarity. Each check coroutine clears rows and state
 * first, then moves the player with Arrive or Move and waits with W. The crypt and coast checks
 * put the player in god mode and, once past their first search, return to the starting position.
 * Static counters such as HitVerdicts.Executions and RagnStall.Moved are read before a step and
 * compared after it, so each check measures only its own change. Results go through ECheck, Ex and
 * Line; the small helpers above the coroutines measure UI on screen, format rects, find locations
 * and destroy leftovers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree {
  public static partial class SelfTest {
    /// <summary>
    /// The screen-space rectangle a RectTransform covers, through its canvas's camera when the
    /// canvas is not an overlay.
    /// </summary>
    private static Rect ScreenRectOf(RectTransform rt) {
      // A null transform gives Rect.zero instead of throwing.
      if (rt == null) {
        return Rect.zero;
      }
      Canvas canvas = rt.GetComponentInParent<Canvas>();
      // Overlay canvases map world corners straight to screen pixels, so a null camera is passed
      // for them; other render modes project through the canvas's world camera.
      Camera cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
      Vector3[] corners = new Vector3[4];
      // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right in that order, so
      // index 0 and index 2 are opposite corners.
      rt.GetWorldCorners(corners);
      Vector2 min = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
      Vector2 max = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);
      return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
    }

    /// <summary>
    /// The union of the screen rectangles of every visible graphic under a transform; empty texts
    /// and nearly transparent graphics are left out.
    /// </summary>
    private static Rect DrawnRect(Transform t) {
      // The any flag lets the first graphic replace Rect.zero outright; without it, every union
      // would be stretched to include the origin.
      Rect drawn = Rect.zero;
      bool any = false;
      if (t == null) {
        return drawn;
      }
      // Passing false leaves out graphics on inactive objects.
      foreach (Graphic g in t.GetComponentsInChildren<Graphic>(false)) {
        // Disabled graphics and those with alpha at or below 0.01 are treated as not drawn.
        if (!g.enabled || g.color.a <= 0.01f) {
          continue;
        }
        // A TextMeshPro text with no characters covers a rect but draws nothing, so it is skipped.
        if (g is TMP_Text text && string.IsNullOrEmpty(text.text)) {
          continue;
        }
        Rect r = ScreenRectOf(g.rectTransform);
        // Example: drawn [0,0 - 100,50] and r [80,20 - 200,40] combine to [0,0 - 200,50].
        drawn = any
          ? Rect.MinMaxRect(Mathf.Min(drawn.xMin, r.xMin), Mathf.Min(drawn.yMin, r.yMin), Mathf.Max(drawn.xMax, r.xMax), Mathf.Max(drawn.yMax, r.yMax))
          : r;
        any = true;
      }
      // If no graphic qualifies, the result stays Rect.zero.
      return drawn;
    }

    private static string R(Rect r) {
      // Each corner is rounded to a whole number, e.g. min (10.4, 5.6) and max (120.2, 80) print
      // as "[10,6 - 120,80]".
      return string.Format("[{0:0},{1:0} - {2:0},{3:0}]", r.xMin, r.yMin, r.xMax, r.yMax);
    }

    /// <summary>
    /// Scans every registered location instance; the predicate gets the prefab name, and only
    /// horizontal distance is compared, so height is ignored. Returns null when nothing matches; on
    /// equal distances the first one found is kept because the comparison is strict.
    /// </summary>
    private static ZoneSystem.LocationInstance? NearestPlaceLike(Player p, Func<string, bool> name) {
      ZoneSystem.LocationInstance? nearest = null;
      float nearestDistance = float.MaxValue;
      foreach (ZoneSystem.LocationInstance place in ZoneSystem.instance.m_locationInstances.Values) {
        if (place.m_location == null || !name(place.m_location.m_prefabName)) {
          continue;
        }
        float distance = Utils.DistanceXZ(place.m_position, p.transform.position);
        if (distance < nearestDistance) {
          nearestDistance = distance;
          nearest = place;
        }
      }
      return nearest;
    }

    private static void Sweep(List<GameObject> list) {
      foreach (GameObject go in list) {
        if (go == null) {
          continue;
        }
        // Objects with a valid network view are removed through the network scene after ownership
        // is claimed, the same order the stall cleanup in Ragn1112 uses; anything else is
        // destroyed locally.
        ZNetView nview = go.GetComponent<ZNetView>();
        if (nview != null && nview.IsValid()) {
          nview.ClaimOwnership();
          ZNetScene.instance.Destroy(go);
        } else {
          UnityEngine.Object.Destroy(go);
        }
      }
    }

    /// <summary>
    /// Shift+E with the great rune at the nearest sunken crypt's gate: refused while the crypt is
    /// uncleared, and spends the rune to reawaken a cleared one.
    /// </summary>
    private static IEnumerator Crypt1112(Player p) {
      Clear(p);
      Rows(Array.Empty<Mod>());
      p.SetGodMode(true);
      // Matching is an ordinal prefix test on the location's prefab name.
      ZoneSystem.LocationInstance? crypt = NearestPlaceLike(p, n => n.StartsWith("SunkenCrypt", StringComparison.Ordinal));
      if (!crypt.HasValue) {
        ECheck(false, "a sunken crypt in this world");
        yield break;
      }
      Vector3 home = p.transform.position;
      // The approach point is 9 m along x from the crypt's centre and 3 m above the generator's
      // height there, falling back to the crypt's recorded height when no generator exists.
      Vector3 above = crypt.Value.m_position + new Vector3(9f, 0f, 0f);
      above.y = (WorldGenerator.instance?.GetHeight(above.x, above.z) ?? crypt.Value.m_position.y) + 3f;
      yield return Arrive(p, above);
      Door gate = null;
      Teleport way = null;
      // Polls up to 40 times, 0.5 s apart (about 20 s), for doors to load. A door counts only if
      // it is within 20 m horizontally of the crypt, below 3000 m, and DungeonReawaken.EntranceOf
      // returns a teleport for it.
      for (int tries = 0; tries < 40 && gate == null; tries++) {
        foreach (Door door in UnityEngine.Object.FindObjectsByType<Door>(FindObjectsSortMode.None)) {
          if (door == null || Utils.DistanceXZ(door.transform.position, crypt.Value.m_position) >= 20f || door.transform.position.y >= 3000f) {
            continue;
          }
          Teleport entrance = DungeonReawaken.EntranceOf(door);
          if (entrance != null) {
            gate = door;
            way = entrance;
            break;
          }
        }
        if (gate == null) {
          yield return W(0.5f);
        }
      }
      ECheck(gate != null, string.Format("the crypt's iron gate is its entrance ({0} at {1:0},{2:0}{3})",
        crypt.Value.m_location.m_prefabName, crypt.Value.m_position.x, crypt.Value.m_position.z, gate != null ? ", gate " + gate.name : ""));
      // Without a gate the player is sent home and the check stops.
      if (gate == null) {
        yield return Arrive(p, home + Vector3.up);
        yield break;
      }
      // Stands 2 m from the gate on the side the player came from, 0.3 m up, then waits a second
      // before reading its hover text.
      Move(p, gate.transform.position + (p.transform.position - gate.transform.position).normalized * 2f + Vector3.up * 0.3f);
      yield return W(1f);
      // Before the rune is given, the hover text must not offer reawakening.
      ECheck(!gate.GetHoverText().Contains("Reawaken"), "no rune in the bag - the gate's hover is the game's own");
      Give(p, "PT_GreatRuneOfAwakening");
      string hover = gate.GetHoverText();
      ECheck(hover.Contains("Reawaken"), "with the rune the gate's hover offers it: " + hover.Replace("\n", " | "));
      // The interior generator and its world key are found from the entrance teleport's position.
      DungeonGenerator gen = Dungeons.InteriorOf(way.transform.position, out _, out string key);
      // The key's presence marks the crypt as cleared; its prior state is kept so the world can be
      // restored afterwards.
      bool had = WorldKeys.Has(key);
      // The gate's ZDO state is recorded so the refused use can be shown to leave the gate
      // unchanged.
      int gateState = gate.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_state, 0);
      if (had) {
        WorldKeys.Remove(key);
      }
      bool handled = gate.Interact(p, false, true);
      int runes = CountOf(p, "PT_GreatRuneOfAwakening");
      // A refused use must still report handled, keep the single rune and leave the gate state as
      // recorded.
      ECheck(handled && runes == 1 && gate.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_state, 0) == gateState,
        string.Format("Shift+E at an uncleared crypt's gate: handled {0}, rune kept {1}, gate untouched", handled, runes));
      // Setting the key turns the same crypt into a cleared one for the second use.
      WorldKeys.Set(key);
      float wait = DungeonReawaken.Wait;
      // DungeonReawaken.Wait is set to 12 for this run; the finally block restores it even if a
      // check throws.
      DungeonReawaken.Wait = 12f;
      try {
        handled = gate.Interact(p, false, true);
        ECheck(handled && CountOf(p, "PT_GreatRuneOfAwakening") == 0,
          string.Format("Shift+E at a cleared crypt's gate sends the rune: handled {0}, runes left {1}", handled, CountOf(p, "PT_GreatRuneOfAwakening")));
        // Polls up to 30 times, 0.5 s apart (15 s), and stops early once the generator's ZDO has a
        // non-empty done mark and DungeonReawaken.Renewing reports false.
        for (int tries = 0; tries < 30; tries++) {
          yield return W(0.5f);
          if (gen != null && gen.m_nview != null && gen.m_nview.IsValid()
              && gen.m_nview.GetZDO().GetString("pt.dungeon.renew-done", "").Length > 0 && !DungeonReawaken.Renewing(gen)) {
            break;
          }
        }
        // Then waits 13 s, one second past the Wait set above, so the final check still sees the
        // rune spent and the done mark set.
        yield return W(13f);
        ECheck(CountOf(p, "PT_GreatRuneOfAwakening") == 0 && gen != null && gen.m_nview.GetZDO().GetString("pt.dungeon.renew-done", "").Length > 0,
          string.Format("the crypt was reawakened (done mark set {0}), the rune spent ({1} back)",
            gen?.m_nview.GetZDO().GetString("pt.dungeon.renew-done", "").Length > 0, CountOf(p, "PT_GreatRuneOfAwakening")));
      } finally {
        DungeonReawaken.Wait = wait;
        // The key is removed only if it was absent at the start; a world that had it ends with it
        // set again.
        if (!had) {
          WorldKeys.Remove(key);
        }
        Clear(p);
      }
      yield return Arrive(p, home + Vector3.up);
    }

    /// <summary>
    /// A coast where the generator's height says land but the built terrain is sea: the real
    /// ground, Encounter.Ground's spots and a stall placed under water must all end on dry land.
    /// </summary>
    private static IEnumerator Ragn1112(Player p) {
      Clear(p);
      Rows(Array.Empty<Mod>());
      p.SetGodMode(true);
      WorldGenerator wg = WorldGenerator.instance;
      float water = ZoneSystem.instance.m_waterLevel;
      Vector3 home = p.transform.position;
      Vector3? spot = null;
      int landPoints = 0;
      int wetSpots = 0;
      // A fixed seed makes the coast search repeatable.
      System.Random searchRng = new System.Random(2255);
      // Rings grow from 64 m to under 4000 m in 48 m steps, sampled about every 16 m of arc: ring
      // 64 gives ceil(64 * 6.28 / 16) = 26 points, 0.25 rad apart. The search stops at the first
      // usable spot or after 40 wet spots.
      for (float ring = 64f; ring < 4000f && !spot.HasValue && wetSpots < 40; ring += 48f) {
        for (int step = 0; step < Mathf.CeilToInt(ring * 6.28f / 16f) && !spot.HasValue && wetSpots < 40; step++) {
          float angle = step * 16f / ring;
          float x = home.x + Mathf.Sin(angle) * ring;
          float z = home.z + Mathf.Cos(angle) * ring;
          // Points the generator places less than 1.5 m above water are skipped.
          if (wg.GetHeight(x, z) < water + 1.5f) {
            continue;
          }
          landPoints++;
          // A wet spot is one the generator calls land but whose built terrain lies at least 1.5 m
          // below water.
          if (PassiveTree.Encounters.Encounter.TerrainHeight(x, z) >= water - 1.5f) {
            continue;
          }
          wetSpots++;
          Vector3 candidate = new Vector3(x, water, z);
          // The spot is accepted only if Encounter.Ground, with its last flag true, finds a place
          // near it.
          if (PassiveTree.Encounters.Encounter.Ground(candidate, 96f, 6f, 60, searchRng, 0.8f, 0f, true).HasValue) {
            spot = candidate;
          }
        }
      }
      ECheck(spot.HasValue, string.Format("a coast where GetHeight says land and the built terrain is sea, with dry land near (land points looked at {0}, such wet spots {1})", landPoints, wetSpots));
      if (!spot.HasValue) {
        yield break;
      }
      Vector3 wet = spot.Value;
      Line(string.Format("  spot {0:0},{1:0}: GetHeight {2:0.0}, TerrainHeight {3:0.0}, water {4:0.0}",
        wet.x, wet.z, wg.GetHeight(wet.x, wet.z), PassiveTree.Encounters.Encounter.TerrainHeight(wet.x, wet.z), water));
      yield return Arrive(p, new Vector3(wet.x, water + SweepRadius, wet.z));
      p.SetGodMode(true);
      // GroundUnder is cast from 1000 m so it starts above any terrain.
      float ground = GroundUnder(new Vector3(wet.x, 1000f, wet.z));
      // Passes when the real ground is within 1.5 m of TerrainHeight and below the water level.
      ECheck(Mathf.Abs(ground - PassiveTree.Encounters.Encounter.TerrainHeight(wet.x, wet.z)) < 1.5f && ground < water,
        string.Format("the real ground there is the built terrain, under the sea: ground {0:0.0}, TerrainHeight {1:0.0}, GetHeight {2:0.0}",
          ground, PassiveTree.Encounters.Encounter.TerrainHeight(wet.x, wet.z), wg.GetHeight(wet.x, wet.z)));

      int sampled = 0;
      int off = 0;
      float worst = 0f;
      // Probes a grid in 10 m steps from -40 m to SweepRadius on both axes; only loaded zones with
      // a ground height are counted.
      for (float dx = -40f; dx <= SweepRadius; dx += 10f) {
        for (float dz = -40f; dz <= SweepRadius; dz += 10f) {
          Vector3 probe = new Vector3(wet.x + dx, 1000f, wet.z + dz);
          if (ZoneSystem.instance.IsZoneLoaded(probe) && ZoneSystem.instance.GetGroundHeight(probe, out float height)) {
            float diff = Mathf.Abs(height - PassiveTree.Encounters.Encounter.TerrainHeight(probe.x, probe.z));
            sampled++;
            if (diff > 1f) {
              off++;
            }
            worst = Mathf.Max(worst, diff);
          }
        }
      }
      // Needs more than 20 samples with at most a tenth off by over 1 m; integer division means 35
      // samples allow 3 misses.
      ECheck(sampled > 20 && off <= sampled / 10, string.Format("TerrainHeight matches the loaded terrain: {0}/{1} within 1 m (worst {2:0.0} m)", sampled - off, sampled, worst));

      System.Random groundRng = new System.Random(1112);
      int found = 0;
      int underWater = 0;
      int uncleared = 0;
      // These 12 tries run with the last flag false and are only logged. They draw from the same
      // generator as the checked loop below, so that loop's picks depend on them.
      for (int tries = 0; tries < 12; tries++) {
        if (PassiveTree.Encounters.Encounter.Ground(new Vector3(wet.x, 0f, wet.z), 96f, 6f, 30, groundRng, 0.8f, 0f, false).HasValue) {
          uncleared++;
        }
      }
      Line(string.Format("  Encounter.Ground among the grown coast without clearing: {0}/12 tries found a spot", uncleared));
      for (int tries = 0; tries < 12; tries++) {
        Vector3? pick = PassiveTree.Encounters.Encounter.Ground(new Vector3(wet.x, 0f, wet.z), 96f, 6f, 30, groundRng, 0.8f, 0f, true);
        if (!pick.HasValue) {
          continue;
        }
        found++;
        Vector3 top = new Vector3(pick.Value.x, 1000f, pick.Value.z);
        // A pick counts as under water when the ground below it is less than 0.3 m above water;
        // picks in unloaded zones count as found but are not checked.
        if (ZoneSystem.instance.IsZoneLoaded(top) && GroundUnder(top) < water + 0.3f) {
          underWater++;
        }
      }
      ECheck(found > 0 && underWater == 0, string.Format("Encounter.Ground by the coast: {0} spots, {1} under water", found, underWater));

      // Counters are read now so later checks use only this stall's changes.
      int moved = PassiveTree.Encounters.RagnStall.Moved;
      int removed = PassiveTree.Encounters.RagnStall.Removed;
      int deferred = PassiveTree.Encounters.RagnStall.Deferred;
      // The stall is placed at the wet spot on its sea-floor ground height.
      PassiveTree.Encounters.RagnStall stall = PassiveTree.Encounters.RagnStall.SpawnAt(new Vector3(wet.x, ground, wet.z), 0f);
      ECheck(stall != null, "a stall placed under water");
      // Polls up to 40 times, 0.5 s apart (20 s), until Moved or Removed changes, then waits 1.5 s
      // more.
      for (int i = 0; i < 40 && PassiveTree.Encounters.RagnStall.Moved == moved && PassiveTree.Encounters.RagnStall.Removed == removed; i++) {
        yield return W(0.5f);
      }
      yield return W(1.5f);
      Line(string.Format("  relocation: moved {0}, removed {1}, deferred {2}",
        PassiveTree.Encounters.RagnStall.Moved - moved, PassiveTree.Encounters.RagnStall.Removed - removed, PassiveTree.Encounters.RagnStall.Deferred - deferred));
      bool alive = stall != null && stall.GetComponent<ZNetView>() != null && stall.GetComponent<ZNetView>().IsValid();
      // Passes only for exactly one move, no removal and a still-valid network view.
      ECheck(alive && PassiveTree.Encounters.RagnStall.Moved == moved + 1 && PassiveTree.Encounters.RagnStall.Removed == removed,
        string.Format("the stall moved instead of being removed: moved {0}, removed {1}, alive {2}",
          PassiveTree.Encounters.RagnStall.Moved - moved, PassiveTree.Encounters.RagnStall.Removed - removed, alive));
      if (alive) {
        Vector3 recorded = stall.GetComponent<ZNetView>().GetZDO().GetPosition();
        // The stored position must be dry and more than 1 m from the wet spot, with the body
        // within 0.6 m of it.
        ECheck(PassiveTree.Encounters.Encounter.Dry(recorded, 0f) && Utils.DistanceXZ(recorded, wet) > 1f && Utils.DistanceXZ(stall.transform.position, recorded) < 0.6f,
          string.Format("its record and body stand on dry land: {0:0},{1:0}, terrain {2:0.0} (water {3:0.0}), {4:0} m from the wet spot",
            recorded.x, recorded.z, PassiveTree.Encounters.Encounter.TerrainHeight(recorded.x, recorded.z), water, Utils.DistanceXZ(recorded, wet)));
        stall.GetComponent<ZNetView>().ClaimOwnership();
        ZNetScene.instance.Destroy(stall.gameObject);
      }
      yield return Arrive(p, home + Vector3.up);
    }

    /// <summary>
    /// One execute case: a greydwarf in front of the player, optionally given a rarity and frozen,
    /// set just off its threshold and hit once; dead[i] tells whether it died.
    /// </summary>
    private static IEnumerator ExCase(Player p, bool[] dead, string[] what, int i, float offset, bool frozen, ItemRarity tier, HitData.DamageTypes dmg, bool common = false) {
      Vector3 fwd = p.transform.forward;
      // The greydwarf is spawned 3 m ahead of the player, facing back toward them.
      Character target = RcSpawn("Greydwarf", p.transform.position + fwd * 3f, -fwd);
      // A failed spawn records the case as not dead and fails a check.
      if (target == null) {
        dead[i] = false;
        what[i] = "no dummy";
        Ex(false, "a dummy did not spawn");
        yield break;
      }
      yield return W(0.3f);
      // Only tiers above Common are given, followed by a wait of ArenaFlat.
      if (tier > ItemRarity.Common) {
        CreatureRarity.Give(target, tier);
        yield return W(ArenaFlat);
      }
      Calm(new List<Character> { target });
      // Damage modifiers are reset to the struct's default.
      target.m_damageModifiers = default(HitData.DamageModifiers);
      ItemRarity got = HitVerdicts.TierOf(target);
      // With common set, the flat 0.12 is used whatever tier the target has; otherwise
      // HitVerdicts.Threshold scales 0.12 by the tier.
      float threshold = common ? 0.12f : HitVerdicts.Threshold(0.12f, got);
      // Example: max health 100, threshold 0.12, offset -0.01 gives 11 health; offset 0.015 gives
      // 13.5.
      target.SetHealth((threshold + offset) * target.GetMaxHealth());
      if (frozen) {
        target.GetSEMan().AddStatusEffect(SEMan.s_statusEffectFrost, true, 0, 0f, -1);
      }
      yield return W(0.2f);
      float before = target.GetHealth();
      what[i] = string.Format("{0} ({1} stars) at {2:P1}, threshold {3:P1}", got, CreatureStars.Of(target), before / target.GetMaxHealth(), threshold);
      Line(string.Format("    case {0}: {1}, frozen {2}", i, what[i], DamageNet.Has(target, SEMan.s_statusEffectFrost)));
      try {
        HitData hit = new HitData { m_skill = Skills.SkillType.Unarmed, m_point = target.GetCenterPoint(), m_dir = fwd, m_damage = dmg };
        hit.SetAttacker(p);
        target.Damage(hit);
      } catch (Exception e) {
        Ex(false, "hit threw: " + e.Message);
      }
      // A destroyed Unity object compares equal to null, so its health is taken as 0.
      float after = target != null ? target.GetHealth() : 0f;
      Line(string.Format("    after the hit: health {0:0.#} (dealt {1:0.#}), threshold captured {2:P1}", after, before - after, HitVerdicts.LastThreshold));
      yield return W(0.6f);
      // Counts as dead if destroyed, flagged dead or at zero health.
      dead[i] = target == null || target.IsDead() || target.GetHealth() <= 0f;
      // Survivors are removed so the next case starts with no extra target.
      if (target != null && !target.IsDead()) {
        ZNetScene.instance.Destroy(target.gameObject);
      }
      yield return W(0.2f);
    }

    private static IEnumerator ExLive(Player p) {
      Rows(new[] { ExRow(), new Mod(Stat.CritNoBonus, 1f, false) });
      yield return W(0.4f);
      HitData.DamageTypes fire = new HitData.DamageTypes { m_fire = 1f };
      HitData.DamageTypes blunt = new HitData.DamageTypes { m_blunt = 1f };
      // Cases 0 to 2 vary frost and damage type just below 12%; case 3 is just above; cases 4 to 7
      // put magic and rare targets just above and just below their tier's threshold.
      bool[] executed = new bool[8];
      string[] what = new string[8];
      int before = HitVerdicts.Executions;
      yield return ExCase(p, executed, what, 0, -0.01f, true, ItemRarity.Common, fire);
      yield return ExCase(p, executed, what, 1, -0.01f, false, ItemRarity.Common, fire);
      yield return ExCase(p, executed, what, 2, -0.01f, true, ItemRarity.Common, blunt);
      yield return ExCase(p, executed, what, 3, 0.015f, true, ItemRarity.Common, fire);
      yield return ExCase(p, executed, what, 4, 0.015f, true, ItemRarity.Magic, fire);
      yield return ExCase(p, executed, what, 5, -0.01f, true, ItemRarity.Magic, fire);
      yield return ExCase(p, executed, what, 6, 0.015f, true, ItemRarity.Rare, fire);
      yield return ExCase(p, executed, what, 7, -0.01f, true, ItemRarity.Rare, fire);
      bool[] commonExecuted = new bool[1];
      string[] commonWhat = new string[1];
      // The ninth case gives a rare target the flat common threshold, so health sits at 11% of
      // max.
      yield return ExCase(p, commonExecuted, commonWhat, 0, -0.01f, true, ItemRarity.Rare, fire, true);
      // Rows are cleared before the checks so the execute mods do not outlast the cases.
      Rows(Array.Empty<Mod>());
      Ex(executed[0], "frozen common enemy just below 12% after a fire hit: executed - " + what[0]);
      Ex(!executed[1], "the same enemy not frozen: alive - " + what[1]);
      Ex(!executed[2], "frozen, but a blunt hit without fire: alive - " + what[2]);
      Ex(!executed[3], "frozen just above 12% after a fire hit: alive - " + what[3]);
      Ex(!executed[4], "magic-given enemy just above its tier's threshold: alive - " + what[4]);
      Ex(executed[5], "magic-given enemy just below its tier's threshold: executed - " + what[5]);
      Ex(!executed[6], "rare-given enemy just above its tier's threshold: alive - " + what[6]);
      Ex(executed[7], "rare-given enemy just below its tier's threshold: executed - " + what[7]);
      Ex(!commonExecuted[0], "rare-given enemy at 11% (below the common 12%, above its tier's threshold): alive - " + commonWhat[0]);
      // Exactly three executions are expected: cases 0, 5 and 7.
      Ex(HitVerdicts.Executions - before == 3, string.Format("executions carried out: {0} (expected 3)", HitVerdicts.Executions - before));
      Ex(WaveFx.Shown[44] > 0, string.Format("execute effect shown {0} time(s)", WaveFx.Shown[44]));
    }
  }
}
