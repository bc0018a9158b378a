/*
 * Runs three in-game coroutine self-tests against the live player: portal handling of ore,
 * thorn-hit flashes on a boar, and thrown weapons that fly and return. RunTp2222 links two spawned
 * wood portals and steps through four modifier and tree-choice cases in PortalCase. RunThornsFx
 * counts flashes through ThornFx.Sent. RunThrow1023 checks each thrown kind's look, spin, trail
 * and sound, then times five returning knife throws. All three set the active modifier rows with
 * Rows and clear them before finishing, so later tests start without leftover modifiers.
 */
using System; using System.IO; using System.Collections; using System.Collections.Generic; using System.Linq; using System.Reflection; using HarmonyLib; using UnityEngine; using Object = UnityEngine.Object;
using UnityEngine.UI;
using Jotunn.Managers; using Jotunn.Utils;
namespace PassiveTree {
public static partial class SelfTest {
  static IEnumerator RunTp2222(Player p) {
    // acBad counts failed Ac checks and is reset so the summary at the end counts only this run;
    // god mode keeps the player alive through the portal trips.
    ErrStart(); acBad = 0; Clear(p); p.SetGodMode(true);
    yield return ToArena(p);
    // The key's starting state is remembered so the finally block can put it back in whichever
    // direction the cases changed it.
    var zs = ZoneSystem.instance; bool kept = zs.GetGlobalKey((GlobalKeys)35);
    // A dedicated Harmony id lets UnpatchSelf in the finally block remove only this prefix.
    var hm = new Harmony("prirazo.pathofselnotix.selftest.tp2222");
    // The prefix on Player.Message is looked up by reflection as a non-public static method, so
    // renaming CatchMessage would pass null here.
    hm.Patch(AccessTools.Method(typeof(Player), "Message", null, null),
      prefix: new HarmonyMethod(typeof(SelfTest).GetMethod("CatchMessage", BindingFlags.NonPublic | BindingFlags.Static)));
    var made = new List<GameObject>();
    try {
      // items the game never lets through
      List<string> info = ObjectDB.instance.m_items
        .Where(g => g != null && g.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_toolTier >= 1000)
        .Select(g => g.name).ToList();
      Line("  info items the game never lets through (tool tier >= 1000): " + info.Count + " [" + string.Join(", ", info.Take(20)) + "]");
      // The lifted comparison with false is false when any link in the ?. chain is null, so
      // prefabs without item data are left out instead of throwing.
      List<string> info2 = ObjectDB.instance.m_items
        .Where(g => g != null && g.name.StartsWith("PT_") && g.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_teleportable == false)
        .Select(g => g.name).ToList();
      Line("  info our items a plain portal refuses: " + info2.Count + " [" + string.Join(", ", info2.Take(30)) + "]");
      var pf = ZNetScene.instance.GetPrefab("portal_wood");
      // The first portal stands three units ahead facing the player, and the second stands 25
      // units to the side.
      var p1 = UnityEngine.Object.Instantiate(pf, p.transform.position + p.transform.forward * 3f, Quaternion.LookRotation(-p.transform.forward));
      var p2 = UnityEngine.Object.Instantiate(pf, p.transform.position + p.transform.right * 25f, Quaternion.identity);
      made.Add(p1); made.Add(p2); yield return W(1f);
      var ta = p1.GetComponent<TeleportWorld>(); var tw = p2.GetComponent<TeleportWorld>();
      // The shared tag is what pairs the portals; ConnectPortals is retried up to 20 times, 0.5 s
      // apart, giving about 10 s before the check fails.
      ta.SetText("pov2222"); tw.SetText("pov2222");
      for (int i = 0; i < 20 && !ta.TargetFound(); i++) { Game.instance.ConnectPortals(); yield return W(0.5f); }
      Ac(ta.TargetFound(), "the test portals found each other");
      // Twenty iron ore give every portal case an item that is not teleportable by itself.
      var stone = p.GetInventory().AddItem("IronOre", 20, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
      Ac(stone != null && !stone.m_shared.m_teleportable, "iron ore in the bag, not teleportable by itself");
      var home = p.transform.position;
      yield return PortalCase(zs, ta, home, "no modifier, no tree choice", false, false, false);
      yield return PortalCase(zs, ta, home, "modifier on, no tree choice", true, true, false);
      Rows(new Mod(Stat.PortalMetal, 1f)); yield return W(0.3f);
      yield return PortalCase(zs, ta, home, "modifier on, ore-through-portals choice taken", true, true, false);
      // The result of Passes is fed in as both expected flags of the last case, so that case
      // follows this world's setting rather than a fixed outcome.
      bool passes = Conveniences.PortalOre.Passes(stone);
      yield return PortalCase(zs, ta, home, "no modifier, ore-through-portals choice taken (passes in this world: " + passes + ")", false, passes, passes);
      Rows(Array.Empty<Mod>());
    } finally {
      // Rows is cleared here as well as at the end of the try, so a case that throws still leaves
      // no modifiers behind.
      Rows(Array.Empty<Mod>());
      // These two lines restore the key in either direction to the value read at the start.
      if (kept && !zs.GetGlobalKey((GlobalKeys)35)) zs.SetGlobalKey((GlobalKeys)35);
      if (!kept && zs.GetGlobalKey((GlobalKeys)35)) zs.RemoveGlobalKey((GlobalKeys)35);
      hm.UnpatchSelf();
      // Unity's null check skips portals that were already destroyed.
      foreach (var g in made) if (g != null) ZNetScene.instance.Destroy(g);
      Clear(p); p.SetGodMode(false);
    }
    Line("  tp2222: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
  }
  static IEnumerator RunThornsFx(Player p) {
    Rows(Quiet(new[] { new Mod(Stat.Thorns, 30f) { Form = Form.Flat } }));
    // Flattening the forward vector keeps the boar level with the player even when the player
    // looks up or down.
    Vector3 fwd = p.transform.forward; fwd.y = 0f; fwd.Normalize();
    Character boar = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), p.transform.position + fwd * 2.4f, Quaternion.LookRotation(-fwd)).GetComponent<Character>();
    // 100000 health means the thorn hits can never kill the boar between measurements.
    boar.SetMaxHealth(100000f); boar.SetHealth(100000f);
    var bugs = new List<Character>() { boar };
    yield return new WaitForSecondsRealtime(1f);
    Calm(bugs); Face(p, boar);
    yield return new WaitForSecondsRealtime(0.5f);
    var s = Progress.Current?.Stats;
    // Sent is snapshotted so the difference counts only the flashes from the next two back-to-back
    // hits, of which one is expected.
    int sent = ThornFx.Sent;
    float hp = boar.GetHealth();
    boar.Damage(ThornHit(p, boar, fwd, s));
    boar.Damage(ThornHit(p, boar, fwd, s));
    Line(string.Format("  thorns: two hits in a row -> {0} flash (expected 1), boar lost {1:0.0}, thorns amount {2:0.#}",
      ThornFx.Sent - sent, hp - boar.GetHealth(), Combat.Thorns.Amount(s)));
    yield return Shot("thornsfx-hit", 0.06f);
    yield return new WaitForSecondsRealtime(0.6f);
    sent = ThornFx.Sent;
    // Next sets the size of the next flash; the finally block restores 1 even if Damage throws.
    ThornFx.Next = 1.4f;
    try {
      boar.Damage(ThornHit(p, boar, fwd, s));
    } finally {
      ThornFx.Next = 1f;
    }
    Line(string.Format("  riposte: {0} flash at size {1} (expected 1)", ThornFx.Sent - sent, 1.4f));
    yield return Shot("thornsfx-riposte", 0.06f);
    yield return new WaitForSecondsRealtime(0.6f);
    ThornFx.Show(boar.GetCenterPoint() - fwd * 0.4f, fwd, 1f, true);
    Line("  poison look shown directly");
    yield return Shot("thornsfx-poison", 0.06f);
    yield return new WaitForSecondsRealtime(0.4f);
    // The rows are cleared and the boar is removed together, so the next test starts without
    // thorns or the boar.
    Rows(Array.Empty<Mod>()); Gone(bugs);
  }
  static IEnumerator RunThrow1023(Player p) {
    ErrStart(); int bad = 0;
    var ret = new Mod(Stat.ThrownReturnOnImpact, 1f);
    // Each entry pairs an item prefab with the modifier that enables its throw and its expected
    // look; the axe and club share WeaponThrow, narrowed by Overs.
    var kinds = new (string name, string item, Mod mod, string look)[] {
      ("knife", "KnifeFlint", new Mod(Stat.KnifeAltThrow, 1f), "point"),
      ("axe", "AxeBronze", new Mod(Stat.WeaponThrow, 1f) { Overs = new[] { Subject.Axes } }, "wheel"),
      ("club", "Club", new Mod(Stat.WeaponThrow, 1f) { Overs = new[] { Subject.Clubs } }, "wheel"),
      ("shield", "ShieldWood", new Mod(Stat.ShieldThrow, 1f), "disc"),
    };
    Vector3 dir = RcOpen(p, 16f);
    foreach (var k in kinds) {
      Clear(p);
      // The return-on-impact row is applied with every kind, so each thrown item should come back.
      Rows(k.mod, ret);
      yield return W(0.4f);
      var item = GiveRaw(p, k.item);
      if (item == null) { Line("  " + k.name + ": no such item, skipped"); continue; }
      p.EquipItem(item, true);
      yield return W(0.5f);
      p.transform.rotation = Quaternion.LookRotation(dir);
      p.SetLookDir(dir, 0f);
      // A snapshot of the sound counter; after the throw the difference must be exactly 1.
      int sounds = WaveFx.Shown[35];
      p.AddStamina(999f);
      // The second argument is false only for the shield.
      bool started = p.StartAttack(null, k.name != "shield");
      Projectile flying = null;
      // Polls every 0.05 s for up to 1.5 s for a projectile that Thrown attributes to this player.
      for (float t = 0f; t < 1.5f && flying == null; t += 0.05f) {
        yield return W(0.05f);
        flying = UnityEngine.Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None).FirstOrDefault(x => Thrown(x, p));
      }
      string look = AgNone;
      Quaternion r0 = Quaternion.identity, r1 = Quaternion.identity;
      bool trail = false;
      bool found = flying != null;
      if (flying != null) {
        var fx = flying.GetComponent<ShieldFlightFx>();
        // No ShieldFlightFx means "point"; otherwise the private wheel field picks "wheel" or
        // "disc".
        look = fx == null ? "point" : (bool)AccessTools.Field(typeof(ShieldFlightFx), "wheel").GetValue(fx) ? "wheel" : "disc";
        r0 = flying.m_visual.transform.localRotation;
        float scale = Time.timeScale;
        // At 0.2 speed, 0.25 real seconds is about 0.05 s of game time, so a turn of more than 1°
        // shows the visual is spinning.
        Time.timeScale = 0.2f;
        yield return new WaitForSecondsRealtime(0.25f);
        // The projectile may be gone after the wait; falling back to r0 gives a 0° turn, which
        // fails the spin check.
        r1 = flying != null && flying.m_visual != null ? flying.m_visual.transform.localRotation : r0;
        trail = flying != null && flying.GetComponentsInChildren<TrailRenderer>().Any(r => r.emitting && r.positionCount > 1);
        if (look != "point") yield return Shot("throw1023-" + k.name, 0.05f);
        Time.timeScale = scale;
      }
      yield return W(0.4f);
      int played = WaveFx.Shown[35] - sounds;
      Check(ref bad, started & found && look == k.look, string.Format("t1571 {0}: throw started {1}, flies as {2} (expected {3})", k.name, started, look, k.look));
      float turned = Quaternion.Angle(r0, r1);
      if (k.look != "point")
        Check(ref bad, turned > 1f & trail, string.Format("t1571 {0}: turned {1:0}° in 0.25 s at 0.2 speed, trail drawn {2}", k.name, turned, trail));
      Check(ref bad, played == 1, string.Format("t1569 {0}: throw sound played {1} time(s) (expected 1)", k.name, played));
      yield return W(2.5f);
      // Dropped copies of this prefab are removed; ownership is claimed first so the local peer
      // may destroy them.
      foreach (ItemDrop d in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)) {
        if (d == null || d.m_itemData?.m_dropPrefab == null || d.m_itemData.m_dropPrefab.name != k.item) continue;
        var nv = d.GetComponent<ZNetView>();
        if (nv != null && nv.IsValid()) { nv.ClaimOwnership(); ZNetScene.instance.Destroy(d.gameObject); }
      }
    }
    Clear(p);
    Rows(new Mod(Stat.KnifeAltThrow, 1f), ret);
    yield return W(0.4f);
    var knife = GiveRaw(p, "KnifeBlackMetal") ?? GiveRaw(p, "KnifeFlint");
    p.EquipItem(knife, true);
    yield return W(0.5f);
    // The Greyling stands 6 units along the throw line with 50000 health and its AI disabled, so
    // it only soaks hits.
    Character dummy = RcSpawn("Greyling", p.transform.position + dir * 6f, -dir);
    if (dummy != null) {
      dummy.SetMaxHealth(50000f); dummy.SetHealth(50000f);
      var ai = dummy.GetComponent<MonsterAI>(); if (ai != null) ai.enabled = false;
    }
    yield return W(0.4f);
    float worst = 0f; int back = 0, thrown = 0;
    var frames = new List<string>();
    for (int i = 0; i < 5; i++) {
      float worstBefore = worst; worst = 0f;
      p.transform.rotation = Quaternion.LookRotation(dir);
      p.SetLookDir(dir, 0f);
      p.AddStamina(999f);
      if (p.StartAttack(null, true)) thrown++;
      bool left = false;
      // Waits up to 3 unscaled seconds: first for the knife to leave (locked or unequipped), then
      // for it to be equipped and unlocked again.
      for (float t = 0f; t < 3f; t += Time.unscaledDeltaTime) {
        worst = Mathf.Max(worst, Time.unscaledDeltaTime);
        yield return null;
        if (!left) left = ThrownSlots.Locked(knife) || !p.IsItemEquiped(knife);
        else if (p.IsItemEquiped(knife) && !ThrownSlots.Locked(knife)) break;
      }
      if (p.IsItemEquiped(knife)) back++;
      p.AddStamina(999f);
      // An ordinary attack after the return shows the knife is usable again, not just present.
      p.StartAttack(null, false);
      for (float t = 0f; t < 1.4f; t += Time.unscaledDeltaTime) {
        worst = Mathf.Max(worst, Time.unscaledDeltaTime);
        yield return null;
      }
      Check(ref bad, p.IsItemEquiped(knife), string.Format("t1546 throw {0}: knife in hand after the return and an ordinary attack: {1}, worst frame {2:0} ms",
        i + 1, p.IsItemEquiped(knife), worst * 1000f));
      frames.Add((worst * 1000f).ToString("0"));
      worst = Mathf.Max(worst, worstBefore);
    }
    Line("  t1546 worst frame per throw, ms: " + string.Join(AgComma, frames.ToArray()));
    // Passes only if all 5 throws started, all 5 knives came back, and no frame took 0.25 s (250
    // ms) or more.
    Check(ref bad, thrown == 5 && back == 5 && worst < 0.25f, string.Format("t1546 five knife throws with return: thrown {0}, back in hand {1}, worst frame {2:0} ms (expected 5, 5, < 250 ms)",
      thrown, back, worst * 1000f));
    if (dummy != null) ZNetScene.instance.Destroy(dummy.gameObject);
    Clear(p);
    Rows(Array.Empty<Mod>());
    Line("  throw1023: " + (bad == 0 ? "OK" : bad + " problem(s)"));
    Line("  errors: " + ErrStop());
  }
}
}
