/*
 * Two coroutine self-tests drive in-game scenarios against the given player and score each outcome
 * with Check, printing a note through Line where a case cannot be run. Each one starts the error
 * capture, zeroes `bad`, clears the player and the tree rows, and ends with a summary built from
 * `bad` and ErrStop. Between setup and reading, the routines yield through W so the game can apply
 * the change first. Review1019 checks stat math, data values, the installed English text, patched
 * IL, a mob health sweep, craft level, HUD and inventory layout, and jump charging. Review1020
 * tracks what it spawns in `made` and destroys it at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Selnotix.Api;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree {
  public static partial class SelfTest {
    /// <summary>
    /// The steps run in order and share player state. Each stat case sets its rows with Rows,
    /// waits, then reads Progress.Current.Stats, and the last case clears the rows again.
    /// </summary>
    static IEnumerator Review1019(Player p) {
      ErrStart(); bad = 0;
      Clear(p); Rows(); yield return W(0.3f);

      // t1352: the craft XP multiplier keeps its default.
      float xpDefault = Plugin.CraftXpMultiplier != null ? (float)Plugin.CraftXpMultiplier.DefaultValue : -1f;
      // A missing config entry gives -1, which fails the 0.001 tolerance around 0.75.
      Check(Mathf.Abs(xpDefault - 0.75f) < 0.001f, $"t1352 craft XP multiplier default {xpDefault:0.##} (expected 0.75)");

      // t1350: flat damage is kept apart from the increased value.
      Rows(new Mod(Stat.DamagePct, 45f, false) { Form = Form.Flat });
      yield return W(0.3f);
      var st = Progress.Current.Stats;
      // A single Flat-form row of 45 must show up only through Flat (45 ± 0.01). Get, the
      // increased value, must stay at 0 ± 0.001.
      Check(Mathf.Abs(st.Get(Stat.DamagePct)) < 0.001f && Mathf.Abs(st.Flat(Stat.DamagePct) - 45f) < 0.01f,
        $"t1350/t1353 flat +45 damage: Get {st.Get(Stat.DamagePct):0.###}, Flat {st.Flat(Stat.DamagePct):0.#} (expected 0, 45)");

      // Both runs keep the same -200% increased row and change only the plain row from 0.3 to 0.6.
      // The check needs the first result non-negative and the second no lower, each with 0.0001
      // slack.
      Rows(new Mod(Stat.CritDamagePct, -2f, false) { Form = Form.Inc }, new Mod(Stat.CritDamagePct, 0.3f, false));
      yield return W(0.3f);
      float before = Progress.Current.Stats.Get(Stat.CritDamagePct);
      Rows(new Mod(Stat.CritDamagePct, -2f, false) { Form = Form.Inc }, new Mod(Stat.CritDamagePct, 0.6f, false));
      yield return W(0.3f);
      float after = Progress.Current.Stats.Get(Stat.CritDamagePct);
      Check(before >= -0.0001f && after >= before - 0.0001f,
        $"t1330/t1333/t1334/t1338 crit damage with -200% increased: +30% row {before:0.###}, +60% row "
        + $"{after:0.###} (expected >= 0 and not lower with more crit damage)");
      Rows(); yield return W(0.2f);

      // Looked up by prefab name, the zone must be 400 within 0.5. A missing jewel prints -1.
      var amber = Jewels.Find("PT_Jewel_AmberOfTheFirstRoot");
      Check(amber != null && Mathf.Abs(amber.Zone - 400f) < 0.5f,
        $"t1382 Amber of the First Root zone {(amber == null ? -1f : amber.Zone):0} (expected 400, Small)");

      // When TryGetValue fails, `node` is null, so the message prints "missing" instead of
      // dereferencing it.
      Check(Tree.Nodes.TryGetValue("own9389", out var node) && !string.IsNullOrEmpty(node.Icon) && node.Size != NodeSize.Keystone,
        $"t1349 own9389 (fixed in the panel draft; the build gets it with the next tree pull): "
        + $"{(node == null ? "missing" : node.Size + ", icon '" + node.Icon + "'")} (expected not a keystone, with an icon)");

      // The installed English text must hold no Cyrillic in its @own lines.
      var lang = Path.Combine(Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? "", "Localization"), "english.txt");
      // If the assembly location has no directory, the path falls back to a relative Localization
      // folder.
      if (File.Exists(lang)) {
        // Counts lines that start with "@own", contain a tab, and have a second tab field with any
        // char in U+0400–U+04FF. For example, "@own_a\tтекст" counts 1 and "@own_a\ttext" counts
        // 0.
        var cyrillic = File.ReadAllLines(lang).Count(l => l.StartsWith("@own") && l.Contains("\t")
                                                       && l.Split('\t')[1].Any(ch => ch >= 0x0400 && ch <= 0x04FF));
        Check(cyrillic == 0, $"t1305/t1332 @own lines with Cyrillic in the installed english.txt: {cyrillic} (expected 0)");
        var bloodLine = File.ReadAllLines(lang).FirstOrDefault(l => l.Contains("blood-per-strength"));
        // Passes only when some line mentions the key and the tunable is above zero.
        Check(bloodLine != null && Tunables.Of("endurance.blood-per-strength") > 0f,
          $"t1329 Blood Strength text uses endurance.blood-per-strength = {Tunables.Of("endurance.blood-per-strength"):0.####} (expected > 0)");
      } else Line("  t1305/t1332/t1329: no Localization/english.txt next to the DLL");

      // Backpack check without the backpack mod: no exception.
      bool noThrow = true; string why = "";
      // Any exception from Give or Backpack is caught, and its message goes into the result line.
      try { CraftPathfinder.Backpack(Give(p, "CapeDeerHide")); } catch (Exception e) { noThrow = false; why = e.Message; }
      Check(noThrow, $"t1347 backpack check without Adventure Backpacks: no exception {noThrow} {why}");

      // Our patches must leave the IsSwimming calls in place.
      var isSwim = AccessTools.Method(typeof(Character), "IsSwimming");
      // Harmony returns the current, patched instructions of each Humanoid method. The scan looks
      // for a call to Character.IsSwimming. A missing method or a failed IL read leaves `still`
      // false, so the case fails.
      foreach (string name in new[] { "UpdateEquipment", "EquipItem" }) {
        var mi = AccessTools.Method(typeof(Humanoid), name);
        bool still = false;
        try { still = mi != null && PatchProcessor.GetCurrentInstructions(mi).Any(ci => ci.Calls(isSwim)); }
        catch (Exception e) { Line("  t1315 IL read failed: " + e.Message); }
        Check(still, $"t1315 Humanoid.{name} still calls IsSwimming after our patches: {still} (expected True)");
      }

      // A mob with an absurd max health is rebuilt.
      Character mob = Mob(p, "Boar", p.transform.position + p.transform.forward * 6f);
      yield return W(0.8f);
      if (mob == null) Line("  t1262: no Boar");
      else {
        // Turning off the AI keeps the boar still while its health values are forced.
        var ai = mob.GetComponent<MonsterAI>();
        if (ai) ai.enabled = false;
        // Max health and health are both forced to 1e9, and the forced max is recorded before
        // Ensure runs.
        EnemyDifficulty.SetScaledMaxHealth(mob, 1e9f);
        mob.SetHealth(1e9f);
        float poisoned = mob.GetMaxHealth();
        EnemyDifficulty.Ensure(mob);
        yield return W(0.2f);
        float left = mob.GetMaxHealth();
        // Passes when the forced max exceeded 1e8, the rebuilt max is below 1e6, and health is
        // clamped to within 0.5 of the new max.
        Check(poisoned > 1e8f && left < 1e6f && mob.GetHealth() <= left + 0.5f,
          $"t1262 runaway max health {poisoned:0} -> {left:0} after the sweep, health {mob.GetHealth():0} "
          + "(expected rebuilt below 1e6)");
        ZNetScene.instance.Destroy(mob.gameObject);
      }

      // Gear crafted from Deep North materials gets the Deep North level.
      var deepRecipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r?.m_item != null && r.m_resources != null
        && r.m_resources.Any(q => q?.m_resItem != null
                               && (q.m_resItem.name == "MooseHide" || q.m_resItem.name == "Gold" || q.m_resItem.name == "NornThread"))
        && r.m_item.m_itemData.IsEquipable());
      // The recipe picked is the first one whose item is equipable and which uses MooseHide, Gold
      // or NornThread. No such recipe only prints a note.
      if (deepRecipe == null) Line("  t1336: no equipable recipe with Deep North materials in this game build");
      else {
        // CraftLevel.Of reads the item data, so a clone is made and its drop prefab is set to the
        // recipe item.
        var copy = deepRecipe.m_item.m_itemData.Clone();
        copy.m_dropPrefab = deepRecipe.m_item.gameObject;
        int level = PassiveTree.Loot.CraftLevel.Of(copy);
        int deepLevel = BiomeLevels.Of(Heightmap.Biome.DeepNorth);
        Check(level >= deepLevel, $"t1336 {deepRecipe.m_item.name} crafted level {level} (expected Deep North {deepLevel})");
      }

      // A HUD hidden by the game reads hidden for our pieces.
      if (Hud.instance != null) {
        // The game flag is saved, set for one frame, and restored before Check, so the HUD returns
        // to its prior state whatever the result.
        bool wasHidden = Hud.instance.m_userHidden;
        Hud.instance.m_userHidden = true;
        yield return null;
        bool hidden = PassiveTree.UI.UiKit.HudHidden();
        Hud.instance.m_userHidden = wasHidden;
        Check(hidden, $"t1317 HUD hidden by the game reads hidden for our pieces: {hidden} (expected True; cutscenes use the same check)");
      }

      // Backpack grid height: one slot height per row.
      InventoryGui.instance.Show(null);
      // A one-second wait lets the inventory build its grid before it is measured.
      yield return W(1f);
      var grid = InventoryGui.instance.m_playerGrid;
      int rows = Selnotix.Api.Equipment.BackpackRows(p);
      // For example, 5 rows with an element space of 70 expect 350. A missing grid root reads -1,
      // and the tolerance is 2.
      float expect = rows * grid.m_elementSpace;
      float got = grid.m_gridRoot != null ? grid.m_gridRoot.rect.height : -1f;
      Check(Mathf.Abs(expect - got) < 2f,
        $"t1324/t1299/t1300 backpack grid height {got:0} for {rows} rows (expected {expect:0})");
      InventoryGui.instance.Hide();
      yield return W(0.3f);

      // Charged attack from a jump.
      Rows(new Mod(Stat.ChargeNextAttack, 1f, false) { Form = Form.Flat,
                     Gates = new[] { Gate.On(Trigger.Jump, 2f, Subject.None) } });
      yield return W(0.5f);
      // Full stamina keeps the jump from being refused.
      p.AddStamina(999);
      // Waits in 0.1 steps, up to about 2 s, for the player to land, since the jump is tested from
      // the ground.
      for (float jumped = 0f; jumped < 2f && !p.IsOnGround(); jumped += 0.1f) yield return W(0.1f);
      // Nothing may be charged before the jump, or a later True would prove nothing.
      bool wasReady = ChargedAttacks.Ready;
      // Jump is called through reflection with false. If the method is not found, the call is
      // skipped and the check fails.
      AccessTools.Method(typeof(Character), "Jump", new[] { typeof(bool) })?.Invoke(p, new object[] { false });
      yield return W(0.6f);
      bool jreadied = ChargedAttacks.Ready;
      Check(!wasReady && jreadied,
        $"t1327 jump with Leap Before the Blow: charged before {wasReady}, after {jreadied} (expected False, True)");
      // Rows() removes the jump-gated row so it does not carry into later tests.
      Rows(); yield return W(0.2f);

      // These cases are only reported, not checked, and do not change `bad`.
      Line("  t1356: needs the Alt key held by a real player; shot not possible from a selftest");
      Line("  t1348: needs a socketed jewel zone with taken and free nodes; look in game");
      Line("  t1364/t1374/t1328/t1314/t1316/t1341/t1301/t1303/t1339/t1318: combat/network/siege flows - covered by their own args or need a second player");
      Line("  t1335: KG Item Drawers not installed");
      Line("  ");

      Clear(p); Rows();
      // The result is OK only when `bad` is still zero after every Check above.
      Line($"  review1019: {(bad == 0 ? "OK" : $"{bad} problem(s)")}");
      Line($"  errors: {ErrStop()}");
    }

    /// <summary>
    /// Same start and summary as Review1019. Here god mode is turned on and every spawned
    /// GameObject is added to `made` for cleanup.
    /// </summary>
    static IEnumerator Review1020(Player p) {
      ErrStart(); bad = 0;
      Clear(p); Rows();
      p.SetGodMode(true);
      yield return W(0.3f);

      // Fw(p) gives the direction used to place the ore, tree, shard and deer.
      var dirA = Fw(p);
      var made = new List<GameObject>();

      // t1403: the English and Russian forms link the Fortification term.
      var englishLinks = Wiki.Mark("You are fortified and gain fortification.").Split(new[] { "<link=\"fortification\">" }, StringSplitOptions.None).Length - 1;
      // Splitting on the link tag yields one more piece than there are links, so two links give
      // three pieces, and the count is 2. Only the English count is checked; the Russian count is
      // just reported.
      int russianLinks = Wiki.Mark("Вы получаете укрепление, укреплением и укрепления.").Split(new[] { "<link=\"fortification\">" }, StringSplitOptions.None).Length - 1;
      Check(englishLinks >= 2, $"t1403 English 'fortified' and 'fortification' link the Fortification term: {englishLinks} link(s) "
                   + $"(expected 2); Russian forms linked: {russianLinks} of 3 (the Russian forms load with the Russian language)");

      // t1325: an ore made under the surface by a vein lifts over it.
      var stonePrefab = ZNetScene.instance.GetPrefab("Stone");
      if (stonePrefab == null) Line("  t1325: SKIP, no Stone prefab");
      else {
        // The ore is placed 0.4 m under a ground point 3 m ahead, and that ground height is the
        // reference.
        var spotA = RcGroundPoint(p.transform.position + dirA * 3f);
        float ground = spotA.y;
        var oreA = UnityEngine.Object.Instantiate(stonePrefab, spotA - Vector3.up * 0.4f, Quaternion.identity);
        made.Add(oreA);
        // inVein is raised only around OnCreateNew, and the finally keeps the counter balanced if
        // the call throws.
        AzuriteDropsAboveGround.inVein++;
        try { ItemDrop.OnCreateNew(oreA, false); } finally { AzuriteDropsAboveGround.inVein--; }
        float above = oreA.transform.position.y;
        // 0.29 leaves 0.01 of float slack under the 0.30 in the message.
        Check(above >= ground + 0.29f, $"t1325 ore made 0.4 m under the surface by a vein: lifted to {above - ground:+0.00;-0.00} m "
                                      + "over the ground (expected at least +0.30)");
      }

      // Rested: a long effect is left alone, a nearly spent one is extended.
      var semanA = p.GetSEMan();
      semanA.AddStatusEffect(SEMan.s_statusEffectRested, true);
      yield return W(0.3f);
      var rested = semanA.GetStatusEffect(SEMan.s_statusEffectRested) as SE_Rested;
      if (rested == null) Line("  t1341: SKIP, no Rested effect");
      else {
        // UpdateTTL is called directly through reflection instead of waiting for the effect to
        // tick.
        var updater = AccessTools.Method(typeof(SE_Rested), "UpdateTTL");
        // First case: 100000 s remaining. It must come back with ttl and time unchanged.
        rested.m_ttl = 100000f; rested.m_time = 0f;
        updater.Invoke(rested, null);
        bool far = Mathf.Approximately(rested.m_ttl, 100000f) && rested.m_time == 0f;
        // Second case: ttl 100 and time 95 leave 5 s. After the update, ttl minus time must exceed
        // 5.
        rested.m_ttl = 100f; rested.m_time = 95f;
        updater.Invoke(rested, null);
        float grew = rested.m_ttl - rested.m_time;
        Check(far && grew > 5f, $"t1341 Rested with 100000 s left keeps it at a less comfortable spot: {far}; "
                              + $"with 5 s left it is extended to {grew:0} s (expected True, > 5)");
        semanA.RemoveStatusEffect(SEMan.s_statusEffectRested, true);
      }

      // Widened swing: bare ground first, then a tree - the tree must count.
      var widened = AccessTools.Field(typeof(Blasts), "widened");
      // The prefix is a nested type, so it is looked up by name with '+'. If it, the field or the
      // beech is missing, the case fails instead of skipping.
      var patch = AccessTools.Method(AccessTools.TypeByName("PassiveTree.Blasts+WidenedHitPoints"), "Prefix");
      var beech = ZNetScene.instance.GetPrefab("Beech1");
      if (widened == null || patch == null || beech == null) {
        Check(false, $"t1314 widened swing check unavailable (field {widened != null}, prefix {patch != null}, beech {beech != null})");
      } else {
        // The tree stands 6 m ahead and 4 m to the side, and the wait lets it spawn.
        var treeA = UnityEngine.Object.Instantiate(beech, RcGroundPoint(p.transform.position + dirA * 6f + Vector3.right * 4f), Quaternion.identity);
        made.Add(treeA);
        var groundA = new GameObject("PT_review1020_ground");
        made.Add(groundA);
        yield return W(0.5f);
        var attack = new Attack();
        // The static `widened` field is pointed at a fresh Attack for both calls and restored in
        // the finally, so no later swing sees the test Attack.
        object was14 = widened.GetValue(null);
        bool firstChanged, repeat;
        int after;
        try {
          widened.SetValue(null, attack);
          var first = new List<Attack.HitPoint> { new Attack.HitPoint { go = treeA } };
          // Expected: the first call returns false. The second returns true, and its list, which
          // held only the ground hit, ends up empty.
          firstChanged = (bool)patch.Invoke(null, new object[] { attack, first, groundA });
          var second = new List<Attack.HitPoint> { new Attack.HitPoint { go = groundA } };
          repeat = (bool)patch.Invoke(null, new object[] { attack, second, treeA });
          after = second.Count;
        } finally { widened.SetValue(null, was14); }
        Check(!firstChanged && repeat && after == 0,
          $"t1314 widened swing: bare ground after a tree touched {firstChanged}, tree after bare ground kept {repeat}, "
          + $"ground touches left {after} (expected False, True, 0 - one impact on the tree)");
      }

      // t1364: Shield Charge through an Armour Shard sets it off or hits it.
      Clear(p);
      var shield = Give(p, "ShieldWood");
      // EquipItem is only called when Give returned a shield.
      if (shield != null) p.EquipItem(shield);
      yield return W(0.4f);
      var charge = AccessTools.Method(typeof(ShieldOps), "Created");
      var dirField = AccessTools.Field(typeof(ShieldOps), "chargeDir");
      var rammed = AccessTools.Field(typeof(ShieldOps), "rammedTargets");
      if (charge == null || dirField == null || rammed == null) Check(false, "t1364 charge internals not found");
      else {
        // The shard is made 1.1 m ahead of the player's centre so the charge passes through it.
        var chargeAt = p.GetCenterPoint() + dirA * 1.1f;
        var skBody = CreatedTargets.Create(CreatedKind.ArmourShard, chargeAt, 10f, p);
        yield return W(0.6f);
        if (skBody == null) Line("  t1364: SKIP, no Armour Shard made here");
        else {
          // Health is read from the ZDO, falling back to the body's own value. It is -1 when there
          // is no valid view.
          float hp = skBody.View != null && skBody.View.IsValid() && skBody.Body != null
            ? skBody.View.GetZDO().GetFloat(ZDOVars.s_health, skBody.Body.m_health) : -1f;
          // Setting the direction and emptying the rammed list first means an earlier target
          // cannot stop this one from being hit. The list is cleared through reflection because
          // its type is not named here.
          dirField.SetValue(null, dirA);
          var list = rammed.GetValue(null);
          list.GetType().GetMethod("Clear")?.Invoke(list, null);
          charge.Invoke(null, new object[] { p, shield, Progress.Current.Stats });
          yield return W(1f);
          // A shard no longer in CreatedTargets.all counts as set off. Otherwise it passes only if
          // its health dropped below the starting value.
          bool gone = skBody == null || !CreatedTargets.all.Contains(skBody);
          float afterHp = !gone && skBody.View != null && skBody.View.IsValid()
            ? skBody.View.GetZDO().GetFloat(ZDOVars.s_health, skBody.Body.m_health) : -1f;
          Check(gone || (afterHp >= 0f && afterHp < hp), $"t1364 Shield Charge passing an Armour Shard: set off {gone}, "
                                                        + $"health {hp:0.#} -> {afterHp:0.#} (expected set off or hit)");
          // A shard that survived is faded so it does not stay in the world.
          if (!gone && skBody != null) CreatedTargets.Fade(skBody, false);
        }
      }
      Clear(p);

      // Field dressing: a deer hands out its own drops, not a rock and a wood.
      {
        var method = AccessTools.Method(AccessTools.TypeByName("PassiveTree.CraftHunter"), "LootOf");
        // The deer spawns 8 m ahead, facing back toward the player.
        var deer = RcSpawn("Deer", p.transform.position + dirA * 8f, -dirA);
        if (method == null || deer == null) Line($"  t1295: SKIP, {(method == null ? "no LootOf" : "no Deer")}");
        else {
          // If LootOf returns anything other than a HashSet<string>, `had` is null, and the case
          // fails because own drops are required.
          var had = method.Invoke(null, new object[] { deer }) as HashSet<string>;
          bool own = had != null && had.Contains("DeerMeat") && had.Contains("DeerHide");
          bool junk = had != null && (had.Contains("Stone") || had.Contains("Wood") || had.Contains("SwordIron"));
          Check(own && !junk, $"t1295 Field Dressing loot of a deer: {(had != null ? string.Join(AgComma, had) : AgNone)} "
                             + "(expected its own drops, no Stone/Wood/SwordIron)");
          ZNetScene.instance.Destroy(deer.gameObject);
        }
      }

      // The food block keeps its place while the adrenaline bar fills.
      var bar = Hud.instance;
      if (bar == null || !bar.m_adrenalineBarRoot || p.GetMaxAdrenaline() <= 0f) {
        Line($"  t1318: SKIP, no adrenaline bar here (max adrenaline {p.GetMaxAdrenaline()}) - covered in play");
      }
      else {
        // Two meals are given and the second is eaten. Dirty then forces the food cells to lay out
        // again before the first measurement.
        Give(p, "CookedLoxMeat");
        var lox = Give(p, "CookedLoxMeat");
        if (lox != null) p.EatFood(lox);
        PassiveTree.Gear.HudCells.Dirty();
        yield return W(ArenaFlat);
        var rect0 = PassiveTree.Gear.HudCells.ScreenRect;
        p.AddAdrenaline(p.GetMaxAdrenaline());
        yield return W(0.4f);
        var rect1 = PassiveTree.Gear.HudCells.ScreenRect;
        yield return W(ArenaFlat);
        var rect2 = PassiveTree.Gear.HudCells.ScreenRect;
        // The block's left edge must stay within 2 of the first reading, both 0.4 s after the bar
        // is filled and after a further wait.
        Check(Mathf.Abs(rect1.xMin - rect0.xMin) < 2f && Mathf.Abs(rect2.xMin - rect0.xMin) < 2f,
          $"t1318 food block x {rect0.xMin:0} -> {rect1.xMin:0} while the adrenaline bar fills -> {rect2.xMin:0} (expected the same)");
      }

      // Destroyed objects compare equal to null in Unity and are skipped. Networked ones claim
      // ownership before ZNetScene destroys them, and plain ones, like the ground object, go
      // through Object.Destroy.
      foreach (var g in made) {
        if (g == null) continue;
        var zn = g.GetComponent<ZNetView>();
        if (zn != null && zn.IsValid()) { zn.ClaimOwnership(); ZNetScene.instance.Destroy(g); } else UnityEngine.Object.Destroy(g);
      }
      Clear(p); Rows();
      Line($"  review1020: {(bad == 0 ? "OK" : $"{bad} problem(s)")}");
      Line($"  errors: {ErrStop()}");
    }
  }
}
