/*
 * In-game self-checks that drive the player through scripted situations as coroutines and print an
 * "ok" or "FAIL" line for each check. Each step opens an error capture with ErrStart and closes it
 * with ErrStop, and counts its failures. Between checks a step resets the player with Clear and
 * Rows, so one check's gear and mods don't carry into the next. The checks cover Harmony patch
 * coverage of every inventory-load overload, HUD placement while stamina changes, health held
 * across a load, grave contents and worn gear, refund cost, creature removal on death, crossbow
 * projectiles and the shown damage number.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using PassiveTree.Gear;
using UnityEngine;

namespace PassiveTree
{
  public static partial class SelfTest
  {
    // ---- fix1309: HUD cells, load health, backpacks in the grave, refund cost --------
    // Checks that every Inventory.Load overload carries the affix re-roll patch, that the HUD
    // cells stay still while stamina empties and refills, that a loaded character keeps the
    // health it left with, that a backpack goes into the grave under bound gear, and that the
    // keystone holding Always Burning refunds for free.
    private static IEnumerator Fix1309Step(Player p)
    {
      ErrStart();
      int bad = 0;
      var overloads = typeof(Inventory).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
        .Where(m => m.Name == "Load" && m.GetParameters().Length >= 1
          && m.GetParameters()[0].ParameterType == typeof(ZPackage)).ToList();
      // Counts overloads that carry a postfix from the add-on's Harmony id whose declaring type is
      // named OnLoad; the "== true" makes a method with no patch info at all count as unpatched.
      int patched = overloads.Count(m => Harmony.GetPatchInfo(m)?.Postfixes.Any(
        x => x.owner == "prirazo.pathofselnotix" && x.PatchMethod.DeclaringType?.Name == "OnLoad") == true);
      // Requiring at least one overload keeps an empty match from passing, since "0 of 0" would
      // otherwise be equal.
      irk(overloads.Count > 0 && patched == overloads.Count,
        $"t1308 Inventory.Load overloads in this game build: {overloads.Count}, " +
        $"with the affix re-roll patch: {patched}");
      Clear(p);
      Rows(System.Array.Empty<Mod>());
      yield return W(ArenaBumpsMax);

      var belt = Give(p, "BeltStrength");
      if (belt != null) p.EquipItem(belt);
      Give(p, "CookedMeat");
      yield return W(1f);

      // Drain and refill stamina the way normal play does; sample the HUD cells' x range on the way.
      var full = HudCells.ScreenRect;
      // Both bounds start at the resting x, and the loop widens them with each sampled xMin; the
      // check then passes only if the cells moved less than 2 pixels in all.
      float minX = full.xMin, maxHi = full.xMin;
      p.UseStamina(p.GetMaxStamina());
      // About sixty samples 0.1 s apart. During the first second stamina is drained again on every
      // pass so it stays empty, and the remaining five seconds let it refill.
      for (float t = 0f; t < 6f; t += 0.1f)
      {
        if (t < 1f) p.UseStamina(p.GetMaxStamina());
        yield return W(0.1f);
        var r = HudCells.ScreenRect;
        // A zero width means the cells are hidden on that frame, so that sample is skipped rather
        // than counted as a move.
        if (r.width <= 0f) continue;
        minX = Mathf.Min(minX, r.xMin);
        maxHi = Mathf.Max(maxHi, r.xMin);
        if (Mathf.Abs(t - ArenaFlat) < 0.06f) yield return Shot("fix1309-stamina", 0f);
      }
      irk(full.width > 0f && maxHi - minX < 2f,
        $"t1309 HUD cells while stamina empties and refills: x {minX:0}..{maxHi:0} " +
        $"(shown {full.width > 0f}, expected still)");

      // fix1307: a character loaded below the cap they left with. Nothing has been hit, the
      // saved amount is still held, so a max that comes back must not heal past it. Then a hit
      // has to count against the held amount.
      var f = Traverse.Create(typeof(LoadHealthKeep));
      // Worked case: the character left at 280 of 300 and the held amount is 280 for 30 s.
      // Dropping the max to 150 should cut health to 150, and restoring 300 should bring back 280,
      // not a full 300.
      p.SetMaxHealth(300f, false);
      p.SetHealth(280f);
      f.Field("held").SetValue(280f); f.Field("until").SetValue(Time.time + 30f);
      p.SetMaxHealth(150f, false);
      float cut = p.GetHealth();
      p.SetMaxHealth(300f, false);
      float back = p.GetHealth();
      irk(Mathf.Abs(cut - 150f) < 0.5f && Mathf.Abs(back - 280f) < 0.5f,
        $"t1307 loaded 280 of 300, max briefly 150 without bonuses: cut to {cut:0}, " +
        $"back to {back:0} when the max returns (expected 150, 280)");
      p.SetMaxHealth(300f, false);
      p.SetHealth(280f);
      f.Field("held").SetValue(280f); f.Field("until").SetValue(Time.time + 30f);
      p.SetMaxHealth(150f, false);
      // Health 100 after the cut to 150 stands for a 50 hit, so the restored value should be 280 -
      // 50 = 230.
      p.SetHealth(100f);
      p.SetMaxHealth(300f, false);
      irk(Mathf.Abs(p.GetHealth() - 230f) < 0.5f,
        $"t1307 with a 50 hit after the cut: {p.GetHealth():0} (expected 230)");
      // Puts held back to -1 and refills health before the grave check.
      f.Field("held").SetValue(-1f);
      p.SetHealth(p.GetMaxHealth());

      // fix1297: with bound gear a worn backpack goes into the grave, the helmet stays worn.
      Clear(p);
      Rows(new[] { new Mod(Stat.BoundGear, 1f, false) });
      yield return W(0.4f);

      var cape = Give(p, "CapeDeerHide");
      var helm = Give(p, "HelmetLeather");
      // Marks this one cape with the custom-data key that Backpack is expected to recognise. The
      // plain prefab item at 99 lacks it, so it should not count.
      cape.m_customData["AdventureBackpacks#AdventureBackpacks.Components.BackpackComponent"] = "true";
      p.EquipItem(cape);
      p.EquipItem(helm);
      yield return W(0.6f);

      var plainCape = ObjectDB.instance.GetItemPrefab("CapeDeerHide").GetComponent<ItemDrop>().m_itemData;
      irk(CraftPathfinder.Backpack(cape) && !CraftPathfinder.Backpack(plainCape) && !CraftPathfinder.Backpack(helm),
        $"t1297 backpack recognised: marked cape {CraftPathfinder.Backpack(cape)}, plain cape {CraftPathfinder.Backpack(plainCape)}, " +
        $"helmet {CraftPathfinder.Backpack(helm)}");
      // Snapshots the existing graves so the new one can be found at 107 as the one not in this
      // list.
      var olds = UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).ToList();
      p.CreateTombStone();
      yield return W(0.8f);

      TombStone grave = UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None)
        .FirstOrDefault(s => !olds.Contains(s));
      Inventory graveInv = grave != null ? grave.GetComponent<Container>().GetInventory() : null;
      // && binds tighter than ||, so either the same item object or any item with the cape's
      // shared name counts as found.
      bool inGrave = graveInv != null && graveInv.ContainsItem(cape)
        || graveInv != null && graveInv.GetAllItems().Any(it => it.m_shared.m_name == cape.m_shared.m_name);
      irk(grave != null && inGrave && p.GetInventory().ContainsItem(helm) && p.IsItemEquiped(helm),
        $"t1297 death with Grave Tether: grave {(grave != null ? "made" : AgNone)}, backpack in the grave {inGrave}, " +
        $"helmet kept and worn {p.IsItemEquiped(helm)}");
      if (grave != null) ZNetScene.instance.Destroy(grave.gameObject);
      Clear(p);
      Rows(System.Array.Empty<Mod>());

      // fix1296: the keystone holding Always Burning refunds for free, another keystone does not.
      Node pyre = Tree.Nodes.Values.FirstOrDefault(n => n.Mods != null && n.Mods.Any(m => m.Key == Stat.AlwaysBurning));
      // Keystones with a free refund are skipped, so the comparison node is expected to cost more
      // than zero.
      Node other = Tree.Nodes.Values.FirstOrDefault(n => n.Size == NodeSize.Keystone && n != pyre && !Progress.FreeRefund(n));
      irk(pyre != null && Progress.NodeCost(pyre) == 0 && other != null && Progress.NodeCost(other) > 0,
        $"t1296 refund cost: {pyre?.Name} {(pyre != null ? Progress.NodeCost(pyre) : -1)} (expected 0), " +
        $"{other?.Name} {(other != null ? Progress.NodeCost(other) : -1)} (expected > 0)");

      Line("  fix1309: " + (bad == 0 ? "OK" : bad + " problem(s)"));
      Line("  errors: " + ErrStop());

      // A local function that shares this step's bad counter; every check both prints its line and
      // counts a failure.
      void irk(bool ok, string text) { if (!ok) bad++; Line("  " + (ok ? "ok" : "FAIL") + " " + text); }
    }

    // ---- fix1369: exact grave loot. Worn gear stays worn and nothing drops when the
    // backpack is full and the back slot is worn again.
    private static IEnumerator Fix1369Step(Player p)
    {
      ErrStart();
      int bad = 0;
      Clear(p);
      Rows(System.Array.Empty<Mod>());
      yield return W(ArenaBumpsMax);

      var inv = p.GetInventory();
      // Both pieces are worn first, so 149 can confirm they held equipment cells before they were
      // taken off.
      var gHelm = GiveRaw(p, "HelmetLeather");
      var gChest = GiveRaw(p, "ArmorLeatherChest");
      p.EquipItem(gHelm);
      p.EquipItem(gChest);
      yield return W(1.5f);

      bool equippedBefore = EquipRows.Holds(p, gHelm) && EquipRows.Holds(p, gChest);
      p.UnequipItem(gHelm, false);
      p.UnequipItem(gChest, false);
      // Fills every empty cell in the visible rows with a stone, so no free cell is left when the
      // back slot is worn again; cells counts how many were added.
      int cells = 0;
      for (int y = 0; y < EquipRows.Visible(inv); y++)
        for (int x = 0; x < inv.m_width; x++)
          if (inv.GetItemAt(x, y) == null && inv.AddItem("Stone", 1, 1, 0, 0L, "", new Vector2i(x, y), false, false, true) != null) cells++;
      EquipRows.WearBackForTest();
      yield return W(1.5f);

      // Counts world drops whose item data is the same object as the helmet or the chest; a copy
      // with equal fields would not match.
      int dropped = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
        .Count(id => id.m_itemData == gHelm || id.m_itemData == gChest);
      irk(equippedBefore && p.IsItemEquiped(gHelm) && p.IsItemEquiped(gChest)
          && inv.ContainsItem(gHelm) && inv.ContainsItem(gChest) && dropped == 0,
        $"t1369 grave take-all with a full backpack ({cells} stones): helmet worn {p.IsItemEquiped(gHelm)}, chest worn {p.IsItemEquiped(gChest)}, " +
        $"in cells before {equippedBefore}, dropped {dropped} (expected worn, nothing dropped)");
      irk(WorldKeys.Synced, $"t1377 world keys synced on this machine {WorldKeys.Synced}, {WorldKeys.Count} keys");

      Clear(p);
      Rows(System.Array.Empty<Mod>());

      Line("  fix1369: " + (bad == 0 ? "OK" : bad + " problem(s)"));
      Line("  errors: " + ErrStop());

      void irk(bool ok, string text) { if (!ok) bad++; Line("  " + (ok ? "ok" : "FAIL") + " " + text); }
    }

    // ---- fixcombat1108: crossbow shots, creature deaths and the shown damage number -----
    private static IEnumerator FixCombat1108Step(Player p)
    {
      ErrStart();
      // acBad is the shared counter that Ac adds to, so it is reset at the start of every run.
      acBad = 0;
      Clear(p);
      Rows(System.Array.Empty<Mod>());
      yield return ToArena(p);
      p.SetGodMode(true);
      var fwd = RcOpen(p, 25f);
      // The layers that the aim raycast in acBallista may hit.
      int view = LayerMask.GetMask("terrain", "static_solid", "Default", "piece");

      // Ballista shots from the arbalest and, when it is installed, Therzie Warfare's crossbow.
      if (Ballista.PiecePrefab == null) Ac(false, "no ballista prefab");
      else
      {
        // Drain is forced on for the shots, and the earlier setting is put back afterwards.
        bool wasOff = Ballista.TestNoDrain;
        Ballista.TestNoDrain = false;
        yield return acBallista("CrossbowArbalest", "BoltIron", 3);
        if (ObjectDB.instance.GetItemPrefab("CrossbowWood_TW") != null) yield return acBallista("CrossbowWood_TW", "BoltBone", 3);
        else Line("  info Therzie Warfare is not installed: another mod's crossbow not run");
        Ballista.TestNoDrain = wasOff;
      }

      // A creature killed by a tamed minion, and one whose death handler throws, must leave the world.
      Clear(p);
      var minion = Mob(p, "Skeleton", Ground(p.transform.position + fwd * 9f));
      if (minion != null)
      {
        minion.SetTamed(true);
        var mai = minion.GetComponent<BaseAI>();
        if (mai != null) mai.enabled = false;
      }
      // AcDeath may return null, and each death check is skipped when it does.
      Character killed = AcDeath();
      yield return W(0.4f);
      if (killed != null)
      {
        KillWithMinion(killed);
        yield return W(1f);
        // Unity's == treats a destroyed object as null, so this passes only once the creature has
        // been removed from the scene.
        Ac(killed == null, "killed by a minion, it left the world");
      }
      Character dropped = AcDeath();
      yield return W(0.4f);
      if (dropped != null)
      {
        // The handler throws after the killing blow, to check that removal still happens when a
        // death handler fails.
        dropped.m_onDeath += () => throw new InvalidOperationException("self-test: a death handler that throws after the drop");
        KillWithMinion(dropped);
        yield return W(1f);
        Ac(dropped == null, "a death handler threw after the drop: it still left the world");
      }

      // A body left marked dead must be removed by the death guard.
      Character stuck = AcDeath();
      yield return W(0.4f);
      if (stuck != null)
      {
        int was = DeathGuard.StuckRemoved;
        // Marks the body dead through its ZDO health and m_isDead without going through a kill.
        stuck.m_nview.GetZDO().Set(ZDOVars.s_health, 0f);
        stuck.m_isDead = true;
        float deadFrom = Time.time;
        while (stuck != null && Time.time - deadFrom < 9f) yield return W(0.2f);
        Ac(stuck == null && DeathGuard.StuckRemoved == was + 1,
          $"a body left marked dead was removed after {Time.time - deadFrom:0.0} s (5 to 7)");
      }

      if (minion != null) ZNetScene.instance.Destroy(minion.gameObject);
      Character tough = Mob(p, "Greyling", Ground(p.transform.position + fwd * 4f));
      if (tough != null)
      {
        var tai = tough.GetComponent<BaseAI>();
        if (tai != null) tai.enabled = false;
        tough.SetMaxHealth(5000f);
        tough.SetHealth(5000f);
        // Resets the damage modifiers to the struct's default values for the hit below.
        tough.m_damageModifiers = default(HitData.DamageModifiers);
        yield return W(ArenaBumpsMax);

        // The damage number a local hit shows is the health lost under the server's damage rate.
        float was2 = Game.m_playerDamageRate;
        // Worked case: 20 slash at a rate of 0.5. Whatever health the greyling actually loses must
        // match the shown number within ArenaBumpsMax.
        Game.m_playerDamageRate = 0.5f;
        float before = tough.GetHealth();
        var hit = new HitData { m_point = tough.GetCenterPoint(), m_dir = fwd };
        hit.m_damage.m_slash = 20f;
        hit.SetAttacker(p);
        // -1 means no number has been shown yet, so a stale value from an earlier hit can't pass
        // the check.
        DamageNumbers.LastShown = -1f;
        tough.Damage(hit);
        yield return W(0.5f);
        float lost = before - tough.GetHealth();
        // The global rate is restored right after the hit is measured.
        Game.m_playerDamageRate = was2;
        Ac(lost > 0f && Mathf.Abs(DamageNumbers.LastShown - lost) < ArenaBumpsMax,
          $"under a damage rate of 0.5 the number {DamageNumbers.LastShown:0.##} is the health lost {lost:0.##}");
        ZNetScene.instance.Destroy(tough.gameObject);
      }
      else Ac(false, "no greyling");
      Line("  fixcombat1108: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());

      // A tame, still creature in front of the player for the death checks.
      Character AcDeath()
      {
        // Spawns a deer 6 m ahead with its AI off, so it stays put for the kill; returns null if
        // the spawn fails.
        var mob = Mob(p, "Deer", Ground(p.transform.position + fwd * 6f));
        if (mob != null)
        {
          var ai = mob.GetComponent<BaseAI>();
          if (ai != null) ai.enabled = false;
        }
        return mob;
      }

      void KillWithMinion(Character victim)
      {
        var blow = new HitData { m_point = victim.GetCenterPoint(), m_dir = fwd };
        // Ten times the victim's max health, so one blow kills it. The minion is set as the
        // attacker only when it spawned.
        blow.m_damage.m_slash = victim.GetMaxHealth() * 10f;
        if (minion != null) blow.SetAttacker(minion);
        victim.Damage(blow);
      }

      IEnumerator acBallista(string weapon, string ammo, int level)
      {
        Character dummy = Mob(p, "Skeleton", Ground(p.transform.position + fwd * 9f));
        if (dummy == null) { Ac(false, weapon + ": dummy spawn"); yield break; }
        var bai = dummy.GetComponent<BaseAI>();
        if (bai != null) bai.enabled = false;
        dummy.SetTamed(true);
        ItemDrop.ItemData wep = MakeQualityWeapon(weapon, ammo, level);
        if (wep == null) { Ac(false, weapon + ": no prefab in the shared object pool"); Cleanup(p, dummy, 1); yield break; }
        p.EquipItem(wep);
        Vector3 origin, aim;
        bool have = false;
        // Up to four tries, 0.1 s apart, to get a 25 m raycast from the eye along the aim that
        // hits the view layers.
        for (int attempt = 0; attempt < 4 && !have; attempt++)
        {
          EyeAndAim(out origin, out aim);
          have = Physics.Raycast(origin, aim, out RaycastHit ray, 25f, view);
          if (!have) yield return W(0.1f);
        }
        if (!have) { Ac(false, weapon + ": test rig will not show the aim marker"); Cleanup(p, dummy, 1); yield break; }
        Projectile proj = null;
        for (int attempt = 0; attempt < 4 && proj == null; attempt++)
        {
          EyeAndAim(out origin, out aim);
          p.SetVisible(true, false);
          // Sets the last shot one second further back than the cooldown, so the next use fires at
          // once.
          Ballista.TestNow = Time.time - Ballista.CooldownSec - 1f;
          p.UseEquipedItem(true);
          float until = Time.time + 2.5f;
          while (Time.time < until && proj == null)
          {
            // A projectile within 6 m of the eye origin is taken as this shot. Polling uses real
            // time, at 0.05 s steps for 2.5 s per try.
            foreach (var pr in UnityEngine.Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None))
              if ((pr.transform.position - origin).sqrMagnitude < 6f * 6f) { proj = pr; break; }
            yield return new WaitForSecondsRealtime(0.05f);
          }
          if (proj == null) yield return W(0.2f);
        }
        Ac(proj != null, weapon + ": a projectile comes out of the test shot");
        while (proj != null) yield return new WaitForSecondsRealtime(0.1f);
        yield return W(0.15f);
        Cleanup(p, dummy, 0);
      }
    }
  }
}
