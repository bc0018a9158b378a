/*
 * Drives in-game self-test coroutines and their helpers. They brand every catalogue unique and
 * check that its affix lines survive and its numbers rise. They walk a Dreng through the Halls
 * class altar, the class node refund and the breaking of the oath, and check that each treasure
 * map kind gets its own icon. They also time Giant's Leap impacts against landing. Each step
 * brackets its work with ErrStart/ErrStop and resets its own failure counter (acBad, exBad) before
 * checking, so its summary line reports only its own failures. AscOutgoing and AscNoCrit use
 * Harmony's __instance/__result parameter convention, and AscOutgoing shares the ascTarget/ascOut
 * fields with its callers.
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
using PassiveTree.Encounters;
using PassiveTree.Encounters.Halls;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PassiveTree;

public static partial class SelfTest {
  // ---- every unique takes a brand, and keeps its properties while it rises ----

  /// <summary>Every unique of the loot catalogue is given to the player and branded: it must accept the brand,
  /// keep every affix line and gain damage, armour or block power (or at least item level), and refuse a second
  /// brand. Uniques of the last biome and unique jewels are refused and counted apart.</summary>
  private static IEnumerator AscendUniques1108Step(Player p) {
    // The error capture opened here is closed by ErrStop in the summary line; acBad is zeroed so
    // the OK/FAIL count covers only this step's Ac checks.
    ErrStart();
    acBad = 0;
    Clear(p);
    yield return W(0.1f);
    LootCatalog.Ensure();
    var done = 0;
    var levelOnly = 0;
    var late = 0;
    var jewels = 0;
    var bad = new List<string>();
    // Iterates a copy of the unique list taken now; each item is given, tested and removed from
    // the inventory before the next one is given.
    foreach (var c in LootCatalog.Uniques.ToArray()) {
      var d = Give(p, c.Id);
      if (d == null) { bad.Add(c.Id + ": not given"); continue; }
      // Jewels are counted apart and must refuse the brand; one that accepts it is recorded as a
      // problem, and it is removed either way.
      if (Jewels.Is(d)) {
        jewels++;
        if (ItemAscension.CanApply("PT_BrandFader", d, out _)) bad.Add(c.Id + ": a jewel accepts a brand");
        p.GetInventory().RemoveItem(d);
        continue;
      }
      // Affix lines are compared as sorted description strings, so a reordering of the same mods
      // is not a change.
      var before = ItemAffixes.Mods(d).Select(StatText.DescribeMod).OrderBy(x => x).ToArray();
      double dam = ItemAscension.CombatDamage(d.GetDamage());
      float arm = d.GetArmor(), blk = d.GetBaseBlockPower();
      // A refusal counts as expected only for a DeepNorth item (the "late" count); any other
      // refusal is a problem that quotes the reason given.
      if (!ItemAscension.CanApply("PT_BrandFader", d, out var why)) {
        if (ItemAscension.BiomeOf(d) == Heightmap.Biome.DeepNorth) late++;
        else bad.Add(c.Id + ": refused «" + why + "»");
        p.GetInventory().RemoveItem(d);
        continue;
      }
      // Apply failing after CanApply agreed is a separate problem, and the item is still removed.
      if (!ItemAscension.Apply("PT_BrandFader", d, out why)) { bad.Add(c.Id + ": apply failed «" + why + "»"); p.GetInventory().RemoveItem(d); continue; }
      var n = ItemAscension.Of(d);
      var after = ItemAffixes.Mods(d).Select(StatText.DescribeMod).OrderBy(x => x).ToArray();
      double dam2 = ItemAscension.CombatDamage(d.GetDamage());
      float arm2 = d.GetArmor(), blk2 = d.GetBaseBlockPower();
      // On a mismatch up to two lost and two gained lines are shown, e.g. before {A,B} and after
      // {A,C} gives "B -> C".
      if (!before.SequenceEqual(after))
        bad.Add(c.Id + ": properties changed: " + string.Join(" / ", before.Except(after).Take(2)) + " -> " + string.Join(" / ", after.Except(before).Take(2)));
      // A LevelOnly record is exempt from the number check; otherwise a problem is recorded only
      // when damage, armour and block all failed to rise strictly.
      if (n == null) bad.Add(c.Id + ": no ascension record");
      else if (n.LevelOnly) levelOnly++;
      else if (dam2 <= dam && arm2 <= arm && blk2 <= blk)
        bad.Add($"{c.Id}: numbers did not rise (damage {dam:0.#} -> {dam2:0.#}, armour {arm:0.#} -> {arm2:0.#}, block {blk:0.#} -> {blk2:0.#})");
      // The branded item must now refuse a second brand.
      if (ItemAscension.CanApply("PT_BrandFader", d, out var again)) bad.Add(c.Id + ": a second brand is accepted");
      done++;
      p.GetInventory().RemoveItem(d);
      // Yields one frame after every tenth branded item, so 25 branded uniques yield twice;
      // refused items and jewels do not count toward this.
      if (done % 10 == 0) yield return null;
    }
    Line($"  uniques {LootCatalog.Uniques.Count}: ascended {done} ({levelOnly} item level only), already of the last biome {late}, unique jewels refused {jewels}");
    // At most 30 problems are printed, but the Ac message reports the full count.
    foreach (var b in bad.Take(30)) Line("  ! " + b);
    // Passes only if at least one unique was branded and no problem of any kind was recorded.
    Ac(done > 0 && bad.Count == 0, $"every unique takes a brand and keeps its properties: {bad.Count} problems");
    Clear(p);
    Line("  ascuniques: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
  }

  /// <summary>The Halls' class altar for a Dreng: which classes it offers, the refund of a class node,
  /// the oath that cannot be broken while a class node is taken and is broken once none is, a class change,
  /// and every treasure map kind showing its own icon. The player's path, class and marks are restored.</summary>
  private static IEnumerator AscFlow1106Step(Player p) {
    ErrStart();
    exBad = 0;
    Clear(p);
    // Rows is given an empty mod set here and again at the end, so no test mods carry into or out
    // of this step.
    Rows(Array.Empty<Mod>());
    yield return W(0.3f);
    // TryGetValue leaves null for an absent key, so the finally block removes that key instead of
    // writing null back.
    p.m_customData.TryGetValue("pt.path", out var oldPath);
    p.m_customData.TryGetValue("pt.sub.active", out var oldSub);
    p.m_customData.TryGetValue("pt.halls.marks", out var oldMarks);
    // AnyPath is forced off for the class checks and restored in finally, since the list is
    // expected to hold Dreng classes only.
    var anyPath = Subclasses.AnyPath;
    Subclasses.AnyPath = false;
    var inv = p.GetInventory();
    try {
      // The player becomes a Dreng with no active subclass and one Halls mark; the check below
      // expects this to grant two points.
      p.m_customData["pt.path"] = "dreng";
      p.m_customData.Remove("pt.sub.active");
      p.m_customData["pt.halls.marks"] = "1";
      var classes = HallsClassWindow.Classes;
      Ex(classes.Count > 0 && classes.All(d => Subclasses.PathOf(Subclasses.Find(d.Key)) == "dreng"),
        "the altar's classes are the Dreng's only: " + string.Join(AgComma, classes.Select(d => d.Key).ToArray()));
      Ex(!classes.Exists(d => d.Key == "asc-forge-master"), "the Steelskaldr is no longer the Dreng's");
      Ex(HallsClassWindow.Offers(p), "no class: the altar offers one");
      Ex(HallsPoints.Granted(p) == 2, "two points granted: " + HallsPoints.Granted(p));
      var open = classes.Where(d => !HallsClassWindow.Locked(d)).ToList();
      // open[0] needs at least one unlocked class; the second class is used later only when there
      // is one.
      var def = open[0];
      ClassTrees.Choose(p, def.Key);
      Ex(ClassTrees.Chosen(p) == def.Key && HallsClassWindow.Offers(p), "a class with no node taken: the altar still offers a change");
      // The test node is the first non-start node that Check allows for this player.
      var node = def.Nodes.First(n => !n.Start && ClassTrees.Check(p, def, n, null) == ClassTrees.Can.Yes);
      Ex(ClassTrees.Toggle(def, node) && ClassTrees.Spent(def, ClassTrees.Choices(p, def)) == 1, "a node taken");
      Ex(!HallsClassWindow.Offers(p), "a node taken: no offer");
      // Removing one class node must cost five tree points' worth of coins.
      var refund = ClassTrees.RefundCost(1);
      Ex(refund == Progress.CostPerPoint * 5, $"class node refund {refund}, a tree point {Progress.CostPerPoint}");
      // With every coin removed, untaking the node must fail. Adding exactly the refund must then
      // let it succeed and leave zero coins, which shows the charge equals RefundCost(1).
      inv.RemoveItem("$item_coins", inv.CountItems("$item_coins", -1, true), -1, true);
      if (refund > 0)
        Ex(!ClassTrees.Toggle(def, node) && ClassTrees.Spent(def, ClassTrees.Choices(p, def)) == 1, "no coins: the node stays");
      if (refund > 0) inv.AddItem("Coins", refund, 1, 0, 0L, "", false, false);
      Ex(ClassTrees.Toggle(def, node) && inv.CountItems("$item_coins", -1, true) == 0, "coins paid: the node comes back");
      Ex(HallsClassWindow.Offers(p), "nothing taken again: the offer is back");

      // The allocated tree nodes are copied so that the changes made by breaking the oath can be
      // undone at the end of this block.
      var progress = Progress.Current;
      var allocated = new HashSet<string>(progress.Allocated);
      // A throwaway object carries a PathAltar.Altar so Interact can be called without a placed
      // altar; it is destroyed once the oath checks are done.
      var witness = new GameObject("PT_OathWitness_Test");
      var altar = witness.AddComponent<PathAltar.Altar>();
      inv.AddItem("Coins", 500, 1, 0, 0L, "", false, false);
      ClassTrees.Choose(p, def.Key);
      var oathNode = def.Nodes.First(n => !n.Start && ClassTrees.Check(p, def, n, null) == ClassTrees.Can.Yes);
      ClassTrees.Toggle(def, oathNode);
      // With a class node taken, interacting must keep the path and leave all 500 coins.
      altar.Interact(p, false, false);
      Ex(TreePaths.Chosen != null && inv.CountItems("$item_coins", -1, true) == 500, "a node in the class: the oath cannot be broken, nothing paid");
      // Coins are 500 + refund before the node is untaken and 500 after. Breaking the oath must
      // then take them to zero while clearing path and class and keeping two granted points.
      if (refund > 0) inv.AddItem("Coins", refund, 1, 0, 0L, "", false, false);
      ClassTrees.Toggle(def, oathNode);
      altar.Interact(p, false, false);
      Ex(TreePaths.Chosen == null && ClassTrees.Chosen(p) == null && HallsPoints.Granted(p) == 2 && inv.CountItems("$item_coins", -1, true) == 0,
        $"oath broken: path {TreePaths.Chosen?.Key}, class {ClassTrees.Chosen(p)}, points {HallsPoints.Granted(p)}");
      Object.Destroy(witness);
      // The allocated set is refilled in place from the copy, then AfterChange is called so the
      // restored set takes effect.
      progress.Allocated.Clear();
      progress.Allocated.UnionWith(allocated);
      progress.AfterChange();

      // Breaking the oath cleared the path, so Dreng is set again before the class change; the new
      // class's budget must match the two granted points.
      p.m_customData["pt.path"] = "dreng";
      if (open.Count > 1) {
        ClassTrees.Choose(p, open[1].Key);
        Ex(ClassTrees.Chosen(p) == open[1].Key && ClassTrees.Budget(p, open[1]) == 2, $"class changed to {open[1].Key}, budget {ClassTrees.Budget(p, open[1])}");
      }
    } finally {
      // Runs even if a check above throws, so the player's path, subclass, marks and AnyPath
      // setting are always put back.
      Subclasses.AnyPath = anyPath;
      if (oldPath != null) p.m_customData["pt.path"] = oldPath;
      else p.m_customData.Remove("pt.path");
      if (oldSub != null) p.m_customData["pt.sub.active"] = oldSub;
      else p.m_customData.Remove("pt.sub.active");
      if (oldMarks != null) p.m_customData["pt.halls.marks"] = oldMarks;
      else p.m_customData.Remove("pt.halls.marks");
    }
    // For each kind, a clone of the read map's item data is tagged with only that kind. Its icon
    // must then differ from the untagged icon, and the registry must hold an icon for that kind.
    foreach (var kind in TreasureMapKinds.Ids) {
      var map = ObjectDB.instance.GetItemPrefab("PoV_TreasureMapRead")?.GetComponent<ItemDrop>()?.m_itemData?.Clone();
      // Without the read map prefab there is one failure and the icon loop stops.
      if (map == null) { Ex(false, "no read map prefab"); break; }
      var icon = map.GetIcon();
      map.m_customData = new Dictionary<string, string> { { "pt.tmap.kind", kind } };
      map.m_dropPrefab = ObjectDB.instance.GetItemPrefab("PoV_TreasureMapRead");
      Ex(IconRegistry.Maybe("item:PoV_TreasureMap_" + kind) != null && map.GetIcon() != icon, "treasure map kind " + kind + ": its own icon");
    }
    Clear(p);
    Rows(Array.Empty<Mod>());
    Line("  ascflow1106: " + (exBad == 0 ? "OK" : exBad + " FAIL(s)") + "; errors: " + ErrStop());
  }

  /// <summary>A screenshot from beside the player, framing both the player and the focus point, with the HUD
  /// hidden; the camera and HUD are put back afterwards.</summary>
  private static IEnumerator AscShot(string name, Player p, Vector3 focus, float delay) {
    var gc = GameCamera.instance;
    // Without a GameCamera it takes a plain screenshot and leaves the camera alone.
    if (gc == null) {
      yield return Shot(name, delay);
      yield break;
    }
    var cam = gc.transform;
    // The camera's enabled flag, position and rotation and the HUD's active state are saved so
    // that finally can put them back.
    var was = gc.enabled;
    var pos = cam.position;
    var rot = cam.rotation;
    var hud = Hud.instance != null ? Hud.instance.m_rootObject : null;
    var hudWas = hud != null && hud.activeSelf;
    try {
      // The GameCamera component is disabled so its own updates cannot move the camera while it is
      // placed by hand.
      gc.enabled = false;
      var a = p.transform.position + Vector3.up * 1.1f;
      var b = focus + Vector3.up * 0.8f;
      var mid = (a + b) * 0.5f;
      var dir = b - a;
      // The viewing direction is flattened to the horizontal; when the two points are under 0.5 m
      // apart (sqrMagnitude < 0.25) the player's facing is used instead.
      dir.y = 0f;
      if (dir.sqrMagnitude < 0.25f) dir = p.transform.forward;
      dir.Normalize();
      var side = Vector3.Cross(Vector3.up, dir);
      // Distance is clamped to 1.5–10 m. With dist 4 the eye is placed 4.2 m to the side, 2.4 m
      // back and 1.38 m up from the midpoint.
      var dist = Mathf.Clamp(Vector3.Distance(a, b), 1.5f, 10f);
      var eye = mid + side * (2.4f + dist * 0.45f) - dir * (1.4f + dist * 0.25f) + Vector3.up * (0.9f + dist * 0.12f);
      // The eye is kept at least 1 m above the zone ground height, then 1 m above anything a 120 m
      // downward ray from 60 m above it hits.
      if (ZoneSystem.instance != null) {
        var groundHeight = ZoneSystem.instance.GetGroundHeight(eye);
        if (eye.y < groundHeight + 1f) eye.y = groundHeight + 1f;
      }
      if (Physics.Raycast(eye + Vector3.up * 60f, Vector3.down, out var down, 120f,
            LayerMask.GetMask("terrain", "static_solid", "Default", "piece"), QueryTriggerInteraction.Ignore) && eye.y < down.point.y + 1f)
        eye.y = down.point.y + 1f;
      var blockers = LayerMask.GetMask("Default", "static_solid", "Default_small", "terrain", "piece");
      // If geometry lies between the midpoint and the eye, the eye is moved to the hit point, 0.4
      // m toward the midpoint and 0.3 m up.
      if (Physics.Linecast(mid, eye, out var hit, blockers, QueryTriggerInteraction.Ignore))
        eye = hit.point + (mid - eye).normalized * 0.4f + Vector3.up * 0.3f;
      cam.position = eye;
      cam.LookAt(mid);
      if (hud != null) hud.SetActive(false);
      yield return Shot(name, delay);
    } finally {
      gc.enabled = was;
      cam.position = pos;
      cam.rotation = rot;
      if (hud != null) hud.SetActive(hudWas);
    }
  }

  /// <summary>Lays stone floor tiles ahead of a point, their top at the given height.</summary>
  private static List<GameObject> AscBlock(Vector3 from, Vector3 fwd, float along, float across, float top) {
    // The caller receives every tile built so it can destroy them later; a missing prefab yields
    // an empty list.
    var built = new List<GameObject>();
    var prefab = ZNetScene.instance.GetPrefab("stone_floor_2x2");
    if (prefab == null) return built;
    var side = Vector3.Cross(Vector3.up, fwd);
    // Tiles sit on a 2 m grid starting 1 m in. For along 8 and across 6 they are at x = 1, 3, 5, 7
    // and y = −2, 0, 2, giving 12 tiles.
    for (var x = 1f; x < along; x += 2f) {
      for (var y = -across / 2f + 1f; y < across / 2f; y += 2f) {
        var at = from + fwd * x + side * y;
        // Each tile's position is set 0.5 m below the requested top height.
        at.y = top - 0.5f;
        var go = Object.Instantiate(prefab, at, Quaternion.LookRotation(fwd));
        var wear = go.GetComponent<WearNTear>();
        if (wear != null) wear.m_noSupportWear = false;
        built.Add(go);
      }
    }
    return built;
  }

  /// <summary>Giant's Leap with a club on flat ground, short and long, up and down a step and with attack
  /// speed: the impact must land within 35 ms of touching the ground.</summary>
  private static IEnumerator AscLeapTiming(Player p, ItemDrop.ItemData after) {
    var club = GiveRaw(p, "Club");
    // A missing club counts one failure in qbad and ends the test.
    if (club == null) {
      qbad++;
      Line("  leap timing: no club  ! FAIL");
      yield break;
    }
    // Each case starts in a fresh arena and builds its own mods; the attack-speed case adds 50%
    // increased attack speed.
    foreach (var name in new[] { "flat", "short", "long", "uphill", "downhill", "attack-speed" }) {
      yield return ToArena(p);
      var fwd = RcOpen(p, 20f);
      yield return W(0.3f);
      var built = new List<GameObject>();
      // "short" uses −50% leap distance and "long" +100%; every other case uses 0.
      var distance = name == "short" ? -0.5f : name == "long" ? 1f : 0f;
      var mods = new List<Mod> {
        new Mod(Stat.GiantLeap, 1f, false) { Overs = new[] { Subject.Clubs } },
        new Mod(Stat.LeapDistancePct, distance, false) { Form = Form.Inc, Overs = new[] { Subject.AltAttack } },
      };
      if (name == "attack-speed")
        mods.Add(new Mod(Stat.AttackSpeedPct, 0.5f, false) { Form = Form.Inc });
      Rows(mods.ToArray());
      var ground = p.transform.position;
      // Uphill builds a raised 8 × 6 m block starting 2.5 m ahead, its top ArenaFlat above the
      // ground.
      if (name == "uphill") built = AscBlock(ground + fwd * 2.5f, fwd, 8f, 6f, ground.y + ArenaFlat);
      float t;
      if (name == "downhill") {
        // Downhill builds a 1.5 m platform under and behind the player, teleports onto it and
        // waits up to 5 s for the teleport. It then waits up to 3 s for ground contact, zeroing
        // velocity each tick.
        built = AscBlock(ground - fwd * 3f, fwd, 4f, 4f, ground.y + 1.5f);
        yield return W(0.8f);
        var spot = ground + fwd * 0.5f;
        var floor = ground.y + 1.5f;
        if (Physics.Raycast(spot + Vector3.up * 6f, Vector3.down, out var hit, 10f,
              LayerMask.GetMask("piece", "Default", "static_solid"), QueryTriggerInteraction.Ignore))
          floor = hit.point.y;
        p.TeleportTo(new Vector3(spot.x, floor + 0.15f, spot.z), Quaternion.LookRotation(fwd), true);
        t = 0f;
        while (t < 5f && p.IsTeleporting()) {
          yield return W(0.1f);
          t += 0.1f;
        }
        yield return W(1f);
        t = 0f;
        while (t < 3f && !p.IsOnGround()) {
          p.m_body.linearVelocity = Vector3.zero;
          yield return W(0.1f);
          t += 0.1f;
        }
        Line($"    downhill: standing {p.transform.position.y - ground.y:0.0} m above the ground, on the ground {p.IsOnGround()}");
      }
      yield return Wield(p, club, 4f);
      yield return W(0.6f);
      var contact = -1f;
      var left = false;
      // LastImpactAt is reset so an impact left over from a previous case cannot be counted; the
      // callback saves a screenshot at the moment of impact.
      JotunHeir.LastImpactAt = -1f;
      var shot = name;
      JotunHeir.LeapImpacted = () => ScreenCapture.CaptureScreenshot(ntBase + "-jotun-leap-impact-" + shot + ".png");
      var from = p.transform.position;
      p.AddStamina(999f);
      RcLook(p, fwd);
      var started = p.StartAttack(null, true);
      t = 0f;
      // Polls every physics step for up to 4 s. Contact is the first grounded step after leaving
      // the ground, and the loop ends 0.3 s after both contact and impact are known.
      while (t < 4f) {
        yield return new WaitForFixedUpdate();
        if (!p.IsOnGround()) left = true;
        else if (left && contact < 0f) contact = Time.time;
        if (contact > 0f && JotunHeir.LastImpactAt > 0f && Time.time > Mathf.Max(contact, JotunHeir.LastImpactAt) + 0.3f) break;
        t += Time.fixedDeltaTime;
      }
      JotunHeir.LeapImpacted = null;
      var moved = p.transform.position - from;
      moved.y = 0f;
      // A missing contact or impact gives 99 s and so fails. Contact 2.100 with impact 2.120 gives
      // +0.020 s, which passes.
      var delta = JotunHeir.LastImpactAt > 0f && contact > 0f ? JotunHeir.LastImpactAt - contact : 99f;
      fnj(started && Mathf.Abs(delta) <= 0.035f,
        $"Giant's Leap {name}: contact {contact:0.000}, impact {JotunHeir.LastImpactAt:0.000}, delta {delta:+0.000;-0.000} s, leap {moved.magnitude:0.0} m, rise {p.transform.position.y - from.y:+0.0;-0.0} m ({JotunHeir.LastLeap}) (expected |delta| <= 0.035 s)");
      yield return W(1.5f);
      // The case's floor tiles are removed through ZNetScene before the next case.
      foreach (var go in built)
        if (go != null) ZNetScene.instance.Destroy(go);
    }
    // Test mods are cleared and the given item is wielded again.
    Rows(Array.Empty<Mod>());
    yield return Wield(p, after, 4f);
    yield return W(0.4f);
  }

  /// <summary>
  /// Sets the patched method's result to 0 and returns false, so that under Harmony's prefix
  /// convention the original method does not run.
  /// </summary>
  private static bool AscNoCrit(ref float __result) {
    __result = 0f;
    return false;
  }

  /// <summary>Records the damage of the local player's first direct hit on the watched target.</summary>
  private static void AscOutgoing(Character __instance, HitData hit) {
    // Only the first hit is kept: ascOut must be negative to record, and hits on any character
    // other than ascTarget are ignored.
    if (hit == null || __instance == null || __instance != ascTarget || ascOut >= 0f) return;
    // Hits from other attackers, and hits whose current context carries any of the listed
    // derived-hit tags, are skipped so that only a direct hit is measured.
    if (hit.GetAttacker() != Player.m_localPlayer
        || (HitContext.Current & (HitTag.Aftershock | HitTag.Spore | HitTag.Created | HitTag.Transferred | HitTag.Repeated
                                  | HitTag.Phantom | HitTag.Spectral | HitTag.Resonance | HitTag.Gem)) != 0)
      return;
    ascOut = hit.GetTotalDamage();
  }

  private static Mod[] With(params Mod[] more) {
    // Returns a new array holding LinkBase's mods followed by the given ones.
    return LinkBase.Concat(more).ToArray();
  }
}
