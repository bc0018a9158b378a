/*
 * Runs a set of in-game test steps as coroutines. Each step sets up the player or the tree window,
 * acts through the game's own calls, waits in real time and logs its findings through Line,
 * yielding Shot for screenshots. The steps share helpers from the rest of the partial class, such
 * as Clear, Give, Rows and Shot. Steps that change shared state, like the chosen path, the open
 * tree window, spawned objects or worn items, put it back, close it or destroy it before they end,
 * so later steps start from a known state. WaitForSecondsRealtime keeps the pacing independent of
 * Time.timeScale.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree {
  public static partial class SelfTest {
    // ------------------------------------------------------------------

    /// <summary>
    /// Lays the runes out in front of the player, logs the size and materials of
    /// each, and takes shots of them on the ground, up close and in the bag.
    /// </summary>
    private static IEnumerator RuneStep(Player p) {
      Clear(p);
      var made = new List<GameObject>();
      // With runeUv set, four copies of one rune are laid out so material variants can be compared
      // side by side. Index 0 stays stock, 1 loses its normal map, 2 is flipped and keeps it, and
      // 3 is flipped without it. Otherwise Flint comes first, followed by every id in Runes.All.
      var runes = runeUv
        ? new[] {"PT_RuneOfInsight", "PT_RuneOfInsight", "PT_RuneOfInsight", "PT_RuneOfInsight"}
        : new[] {"Flint"}.Concat(Runes.All.Select(k => k.Id)).ToArray();
      for (var i = 0; i < runes.Length; i++) {
        // A missing prefab is only logged and skipped, so made can end up shorter than runes and
        // its indexes no longer line up with runes.
        var prefab = ZNetScene.instance.GetPrefab(runes[i]);
        if (prefab == null) {
          Line($"  no prefab {runes[i]}");
          continue;
        }
        // The row sits 2.2 m ahead and 0.05 m up, shifted sideways by (i - 0.5) × LumShare. Item 0
        // lands half a step left and item 3 lands two and a half steps right.
        var at = p.transform.position + p.transform.forward * 2.2f +
                 p.transform.right * (i - 0.5f) * LumShare + Vector3.up * 0.05f;
        var obj = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
        made.Add(obj);
        var body = obj.GetComponent<Rigidbody>();
        // Kinematic bodies are not moved by physics, so the runes stay where they were placed for
        // the measurements and shots.
        if (body != null)
          body.isKinematic = true;
        var item = obj.GetComponent<ItemDrop>();
        // Auto pickup is turned off so the player standing nearby does not take them. The null
        // check further down still reports any that vanish.
        if (item != null)
          item.m_autoPickup = false;
      }
      // The wait gives the spawned objects time before their renderers and bounds are read.
      yield return new WaitForSecondsRealtime(1.5f);
      if (runeUv) {
        // The loop starts at 1 so the first copy keeps its stock material as the reference.
        for (var i = 1; i < made.Count; i++) {
          if (made[i] == null)
            continue;
          var m = made[i].GetComponentsInChildren<MeshRenderer>().FirstOrDefault(x => x.enabled);
          if (m == null)
            continue;
          // Renderer.material hands back a per-renderer instance, so these edits touch only this
          // object. sharedMaterial, read in the report below, then returns that edited instance.
          var mat = m.material;
          if (i != 2) {
            mat.SetTexture("_BumpMap", null);
            mat.DisableKeyword("_NORMALMAP");
          }
          // From the third on, the maps flipped vertically.
          if (i >= 2)
            foreach (var prop in new[] {"_MainTex", "_BumpMap", "_EmissionMap"})
              if (mat.HasProperty(prop)) {
                // Scale -1 with offset 1 maps each v coordinate to 1 - v. For example, v = 0.25
                // samples at 0.75, which flips the texture vertically.
                mat.SetTextureScale(prop, new Vector2(1f, -1f));
                mat.SetTextureOffset(prop, new Vector2(0f, 1f));
              }
        }
      }
      foreach (var obj in made) {
        if (obj == null) {
          Line("  picked up before the check");
          continue;
        }
        // A default Bounds sits at the world origin with zero size. Seeding it from the first
        // enabled renderer keeps the origin out of the box; encapsulating from the default would
        // stretch the box to the origin.
        var b = new Bounds();
        var first = true;
        foreach (var r in obj.GetComponentsInChildren<MeshRenderer>()) {
          if (!r.enabled)
            continue;
          if (first) {
            b = r.bounds;
            first = false;
          } else
            b.Encapsulate(r.bounds);
        }
        // If no renderer is enabled, the size stays zero. If no MeshFilter exists, the model name
        // prints blank.
        Line($"  {obj.name}: size {b.size.ToString("0.###")}, own model {obj.GetComponentInChildren<MeshFilter>()?.transform.name}");
        foreach (var r in obj.GetComponentsInChildren<MeshRenderer>()) {
          if (!r.enabled || r.sharedMaterial == null)
            continue;
          var m = r.sharedMaterial;
          Line($"    {r.name}: shader {m.shader.name}, tex {(m.mainTexture != null ? m.mainTexture.width + "px" : AgNone)}, metallic {Jfs("_Metallic", ref m)}, gloss {Jfs("_Glossiness", ref m)}, metal map {m.HasProperty("_MetallicGlossMap") && m.GetTexture("_MetallicGlossMap") != null}, color {(m.HasProperty("_Color") ? m.GetColor("_Color").ToString() : "-")}, keywords {string.Join(" ", m.shaderKeywords)}");
        }
      }
      // Each rune is given in turn, but q keeps only the last one, so only that item is logged. If
      // Runes.All is empty, q stays null and the ?. chains print blanks.
      ItemDrop.ItemData q = null;
      foreach (var k in Runes.All)
        q = Give(p, k.Id);
      Line($"  in bag: {q?.m_shared.m_name}, icon {q?.GetIcon()?.name}, stack {q?.m_shared.m_maxStackSize}");
      yield return Shot("rune-ground", 1f);
      var cam = GameCamera.instance.transform;
      // The objects are centred on the camera 1.6 m ahead and spaced 0.36 m apart by i - (Count -
      // 1) / 2. With four objects the offsets are -1.5, -0.5, 0.5 and 1.5, which gives -0.54 m to
      // 0.54 m.
      for (var i = 0; i < made.Count; i++)
        if (made[i] != null) {
          made[i].transform.position = cam.position + cam.forward * 1.6f +
                                       cam.right * (i - (made.Count - 1) * 0.5f) * 0.36f;
          // Each object faces along the camera's right and is tipped 20° about its x axis, so its
          // face is visible in the close shot.
          made[i].transform.rotation = Quaternion.LookRotation(cam.right, Vector3.up) * Quaternion.Euler(20f, 0, 0);
        }
      yield return Shot("rune-close", 0.5f);
      // The inventory is shown only for the bag shot and hidden straight after, so later steps do
      // not start with it open.
      InventoryGui.instance.Show(null, 1);
      yield return Shot("rune-bag", 1f);
      InventoryGui.instance.Hide();
      // Objects are removed through ZNetScene, and ones already gone are skipped.
      foreach (var obj in made)
        if (obj != null)
          ZNetScene.instance.Destroy(obj);
    }

    /// <summary>
    /// The path picker through the real window: without a path it shows, a click
    /// on a free node is tried, the oath window previews both paths and chooses
    /// one, and the previous path is put back after.
    /// </summary>
    private static IEnumerator PathsStep(Player p) {
      // The current path is saved so it can be restored at the end, because Reset below clears it.
      var had = TreePaths.Chosen;
      TreePaths.Reset();
      var w = TreeWindow.Instance;
      if (w == null) {
        Line("  no tree window");
        yield break;
      }
      w.Open();
      // The loop waits at most 40 × 0.25 s = 10 s for the window to finish building, then carries
      // on regardless.
      for (var i = 0; i < 40 && w.Building; i++)
        yield return new WaitForSecondsRealtime(0.25f);
      w.Refresh();
      Line($"  without an oath picker shown: {w.PathPickerShown}");
      // Click a free node next to a path branch.
      var first = Tree.Nodes.Values.Where(n => Tree.IsGate(n.Id)).Select(g =>
          Tree.Around(g).FirstOrDefault(l => l != "root" && Tree.Nodes.ContainsKey(l) && !Tree.IsGate(l)))
        .FirstOrDefault(x => x != null);
      if (first != null) {
        // The view is focused on the node before queuing it, so the shot shows the attempted
        // click.
        w.TestFocus(Tree.Nodes[first].Pos, 0.6f);
        yield return new WaitForSecondsRealtime(0.5f);
        w.Queue(Tree.Nodes[first]);
        yield return Shot("paths-no-oath-click", ArenaBumpsMax);
        // The log reports the pending count and the centre message after a click made with no path
        // chosen.
        Line($"  click before the oath: queued {w.TestPendingCount}, message '{(MessageHud.instance != null ? MessageHud.instance.m_messageCenterText.text : "-")}'");
      }
      // Altars are found by prefab name among all ZNetView objects in the scene.
      var altars = UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).Where(v =>
        v != null && Utils.GetPrefabName(v.gameObject) == "pov_path_altar").ToList();
      Vector3 start;
      var startFound = ZoneSystem.instance.GetLocationIcon("StartTemple", out start);
      // The distance part indexes altars[0] only when at least one altar exists and the start icon
      // was found.
      Line($"  Oath Witness in the scene: {altars.Count}" + (altars.Count > 0 & startFound
        ? $", from the start stones {Utils.DistanceXZ(altars[0].transform.position, start):0.0} m"
        : ""));
      w.Close();
      // The window is closed and reopened through OpenForOath to reach the oath picker.
      w.OpenForOath();
      w.Refresh();
      yield return Shot("paths-open", 1f);
      Line($"  picker shown: {w.PathPickerShown}, can allocate anything: {Tree.Nodes.Keys.Any(id => Progress.Current.CanAllocate(id))}");
      // Each path is previewed in turn with a wait, so each shot shows that path's preview.
      w.TestPreviewPath("dreng");
      yield return Shot("paths-dreng", 1.6f);
      w.TestPreviewPath("koldun");
      yield return Shot("paths-koldun", 1.6f);
      w.TestChoosePath();
      yield return new WaitForSecondsRealtime(0.4f);
      Line($"  chosen: {TreePaths.Chosen?.Key}, picker shown: {w.PathPickerShown}");
      yield return Shot("paths-chosen", 0.5f);
      w.Close();
      // The saved path is chosen again, or the state is reset when none was set, so the step
      // leaves the path as it found it.
      if (had != null)
        TreePaths.Choose(had);
      else
        TreePaths.Reset();
      Line($"  path restored: {TreePaths.Chosen?.Key ?? AgNone}");
    }

    /// <summary>
    /// Pins the tooltips of a few tree nodes, then of the first crafting node
    /// with a choice, and takes a shot of each.
    /// </summary>
    private static IEnumerator TipsStep(Player p) {
      var w = TreeWindow.Instance;
      if (w == null) {
        Line("  no tree window");
        yield break;
      }
      // The path is saved here because the crafting view toggled below runs while the window is
      // open, and the path is chosen again afterwards.
      var had = TreePaths.Chosen;
      w.Open();
      for (var i = 0; i < 40 && w.Building; i++)
        yield return new WaitForSecondsRealtime(0.25f);
      var shot = 0;
      // Ids missing from Tree.Nodes are skipped, so shot counts only the tooltips actually
      // captured.
      foreach (var id in new[] {"own12282", "own10150", "own10023"}) {
        if (!Tree.Nodes.TryGetValue(id, out var node))
          continue;
        // Each tooltip is pinned for its shot, then unpinned and hidden before the next one.
        w.PinTooltip(node);
        yield return Shot($"tip-{id}", 0.8f);
        shot++;
        w.UnpinTooltip();
        w.HideTooltipIfFree();
      }
      // The crafting view is turned on and given 1.5 s before its search nodes are scanned.
      w.TestCraft(true);
      yield return new WaitForSecondsRealtime(1.5f);
      // Only the first node with two or more options is shot, then the loop breaks.
      foreach (var node in CraftTree.SearchNodes.Values)
        if (node.Options != null && node.Options.Count >= 2) {
          w.PinTooltip(node);
          yield return Shot($"tip-craft-{node.Id}", 0.8f);
          shot++;
          break;
        }
      w.TestCraft(false);
      w.Close();
      if (had != null)
        TreePaths.Choose(had);
      Line($"  shots {shot}");
    }

    /// <summary>
    /// A mastery node's option rows carry only a title, the ignite row's title
    /// links its article, that article links a scale value which resolves, and
    /// the hover over the link and the nested link both show.
    /// </summary>
    private static IEnumerator MasteryTipsStep(Player p) {
      var w = TreeWindow.Instance;
      if (w == null) {
        Line("  no tree window");
        yield break;
      }
      Node node = null;
      var at = -1;
      // The search finds the first node whose options hold a mod that Attrs.Canon maps to
      // MasteryIgnite1. at records that option's index.
      foreach (var n in Tree.Nodes.Values)
        if (n.Options != null) {
          at = n.Options.FindIndex(o => o.Mods.Exists(m => Attrs.Canon(m.Key) == Stat.MasteryIgnite1));
          if (at >= 0) {
            node = n;
            break;
          }
        }
      if (node == null) {
        Line("  FAIL no mastery node carries MasteryIgnite1");
        yield break;
      }
      w.Open();
      for (var i = 0; i < 40 && w.Building; i++)
        yield return new WaitForSecondsRealtime(0.25f);
      w.PinTooltip(node);
      // Pinning is given half a second before the option rows are read.
      yield return new WaitForSecondsRealtime(0.5f);
      var rows = w.TestOptionRows();
      // The check passes only when every row has an empty desc.
      var bodied = rows.Count(r => !string.IsNullOrEmpty(r.desc));
      Line($"  {node.Id}: rows {rows.Count}, rows with a body under the title {bodied}" + (bodied == 0 ? " - OK" : " - FAIL"));
      // at is reused as a row index, so rows are taken to follow option order. When at falls past
      // the end, the title is empty and the link match fails.
      var title = at < rows.Count ? rows[at].title : "";
      // The regex captures everything from opt: up to the closing quote of the link tag.
      var link = System.Text.RegularExpressions.Regex.Match(title, @"<link=""(opt:[^""]+)"">");
      Line($"  ignite row title links {(link.Success ? link.Groups[1].Value + " - OK" : "nothing - FAIL: " + title)}");
      yield return Shot("masterytips-rows", ArenaBumpsMax);
      // Without a link there is no article to follow, so the tooltip and window are closed before
      // leaving.
      if (!link.Success) {
        w.UnpinTooltip();
        w.Close();
        yield break;
      }
      var article = Wiki.Article(Wiki.Find(link.Groups[1].Value));
      // Regex.Escape makes the dot in pt.scale: literal, so the pattern matches only links
      // beginning pt.scale:tune:.
      var scale = System.Text.RegularExpressions.Regex.Match(article,
        $@"<link=""({System.Text.RegularExpressions.Regex.Escape("pt.scale:")}tune:[^""]+)"">");
      Line($"  article has a ScaleTip link: {(scale.Success ? scale.Groups[1].Value + " - OK" : "FAIL")}");
      // Stats may be null when Progress.Current is null. tip stays null when no scale link was
      // found.
      var tip = scale.Success ? StatText.Scale(scale.Groups[1].Value, Progress.Current?.Stats) : null;
      Line(
        $"  Scale resolves it: {(tip != null ? tip.Title + " = " + tip.Value + " (base " + tip.Base + ") - OK" : "FAIL")}");
      // The first hover shows the article behind the link. The second passes both links to show
      // the nested scale tip on top.
      w.TestHover(link.Groups[1].Value);
      yield return Shot("masterytips-article", 0.5f);
      if (scale.Success) {
        w.TestHover(link.Groups[1].Value, scale.Groups[1].Value);
        yield return Shot("masterytips-nested", 0.5f);
      }
      // bomb.every is resolved directly, without going through any link.
      var bomb = StatText.Scale("pt.scale:bomb.every", Progress.Current?.Stats);
      Line($"  Carpet Bombing bomb.every: {(bomb != null ? bomb.Value + " - OK" : "FAIL")}");
      w.UnpinTooltip();
      w.HideTooltipIfFree();
      w.Close();
    }

    /// <summary>
    /// Travels next to the start stones, waits for the path altar to be placed,
    /// and looks at it for a shot and its hover text.
    /// </summary>
    private static IEnumerator AltarStep(Player p) {
      Vector3 start;
      if (!ZoneSystem.instance.GetLocationIcon("StartTemple", out start)) {
        Line("  no StartTemple icon");
        yield break;
      }
      // The player is moved 16 m along +x and 2 m up from the start stones, looking along -x, back
      // toward them.
      p.TeleportTo(start + new Vector3(16f, 2f, 0f), Quaternion.LookRotation(Vector3.left), true);
      // The loop waits up to 40 × 0.5 s = 20 s until teleporting ends and the global key is set.
      // The 2 s after it gives the altar time to appear.
      for (var i = 0; i < 40 && (p.IsTeleporting() || !ZoneSystem.instance.GetGlobalKey("pt_path_altar")); i++)
        yield return new WaitForSecondsRealtime(0.5f);
      yield return new WaitForSecondsRealtime(2f);
      PathAltar.Altar altar = null;
      // Only the first altar found is used.
      foreach (var a in UnityEngine.Object.FindObjectsByType<PathAltar.Altar>(FindObjectsSortMode.None)) {
        altar = a;
        break;
      }
      Line($"  placed key {ZoneSystem.instance.GetGlobalKey("pt_path_altar")}, altar {(altar != null ? altar.transform.position + " (start " + start + ")" : "not found")}");
      if (altar == null)
        yield break;
      // The aim point is 1 m above the altar's pivot. The body turns only about the vertical axis,
      // because y is dropped from the facing direction.
      var dir = altar.transform.position + Vector3.up - p.GetEyePoint();
      p.SetLookDir(dir.normalized);
      p.transform.rotation = Quaternion.LookRotation(new Vector3(dir.x, 0, dir.z));
      if (GameCamera.instance != null)
        GameCamera.instance.m_distance = 6f;
      yield return Shot("altar", 1f);
      Line($"  hover: {altar.GetHoverText().Replace("\n", " | ")}");
    }

    // ------------------------------------------------------------------

    /// <summary>
    /// Wears a leather quiver and compares the bow rows in the stat set before,
    /// while worn and after taking it off, and checks that its bow rows also
    /// reach crossbows.
    /// </summary>
    private static IEnumerator Quiver(Player p) {
      Clear(p);
      // The stat rows are set to just EquipmentQuiverBolts for this test.
      Rows(new Mod(Stat.EquipmentQuiverBolts));
      // The baseline sums five bow-related stats before the quiver is worn. The same sum is taken
      // while worn and after removal so the three can be compared.
      var before = Progress.Current.Stats.Get(Stat.DamagePct, Subjects.Of(Subject.Bows)) +
                   Progress.Current.Stats.Get(Stat.ProjectileSpeedPct, Subjects.Of(Subject.Bows)) +
                   Progress.Current.Stats.Get(Stat.BowDrawSpeedPct) +
                   Progress.Current.Stats.Get(Stat.CritChance, Subjects.Of(Subject.Bows)) +
                   Progress.Current.Stats.Get(Stat.AccuracyPct, Subjects.Of(Subject.Bows));
      var q = Give(p, "PoV_QuiverLeather");
      Line($"  recipe: {ObjectDB.instance.m_recipes.Any(r => r.m_item != null && r.m_item.name == "PoV_QuiverLeather")}");
      p.EquipItem(q);
      yield return new WaitForSecondsRealtime(0.5f);
      // r2 holds the quiver's affix rows. Its count is compared with the item's rows again after
      // unequipping.
      var r2 = Quivers.Rows(q);
      Line(
        $"  worn: {QuiverSlot.Get(p) == q}, equipped flag: {p.IsItemEquiped(q)}, affixes: {r2.Count} (" +
        string.Join("; ", r2.Select(r => StatText.DescribeMod(r.Mod))) + ")");
      var after = Progress.Current.Stats;
      var worn = after.Get(Stat.DamagePct, Subjects.Of(Subject.Bows)) +
                 after.Get(Stat.ProjectileSpeedPct, Subjects.Of(Subject.Bows)) +
                 after.Get(Stat.BowDrawSpeedPct) + after.Get(Stat.CritChance, Subjects.Of(Subject.Bows)) +
                 after.Get(Stat.AccuracyPct, Subjects.Of(Subject.Bows));
      Line($"  bow rows in the set: {before:0.###} -> {worn:0.###}");
      // A bolt quiver grants its channel rows to crossbows as well as bows.
      var copied = !r2.Any(r => r.Mod.Overs != null && r.Mod.Overs.Contains(Subject.Bows)) ||
                   after.Get(Stat.DamagePct, Subjects.Of(Subject.Crossbows)) +
                   after.Get(Stat.ProjectileSpeedPct, Subjects.Of(Subject.Crossbows)) +
                   after.Get(Stat.CritChance, Subjects.Of(Subject.Crossbows)) +
                   after.Get(Stat.AccuracyPct, Subjects.Of(Subject.Crossbows)) > 0f;
      Line($"  bolt quiver copies bow rows to crossbows: {copied}");
      // Back to the camera for the shot, then turned round again.
      p.transform.rotation = Quaternion.Euler(0, p.transform.eulerAngles.y + 180f, 0);
      yield return Shot("quiver-back", 0.6f);
      p.transform.rotation = Quaternion.Euler(0, p.transform.eulerAngles.y + 180f, 0);
      p.UnequipItem(q);
      // The wait lets the stat set update after unequipping before it is read again.
      yield return new WaitForSecondsRealtime(ArenaBumpsMax);
      var released = Progress.Current.Stats.Get(Stat.DamagePct, Subjects.Of(Subject.Bows)) +
                     Progress.Current.Stats.Get(Stat.ProjectileSpeedPct, Subjects.Of(Subject.Bows)) +
                     Progress.Current.Stats.Get(Stat.BowDrawSpeedPct) +
                     Progress.Current.Stats.Get(Stat.CritChance, Subjects.Of(Subject.Bows)) +
                     Progress.Current.Stats.Get(Stat.AccuracyPct, Subjects.Of(Subject.Bows));
      Line(
        $"  after unequip: worn {QuiverSlot.Get(p) != null}, bow rows {released:0.###}, same affixes kept on the item: {Quivers.Rows(q).Count == r2.Count}");
    }

    // ------------------------------------------------------------------

    /// <summary>
    /// The grip rows: a two-hander with a shield, a pair of axes striking a boar
    /// with the off hand, two staves that must not pair, and two axes after the
    /// rows are removed.
    /// </summary>
    private static IEnumerator GripsStep(Player p) {
      Clear(p);
      // HeavyGrip and FreeDualWield are the rows under test. Rows() with no arguments near the end
      // removes them again.
      Rows(new Mod(Stat.HeavyGrip), new Mod(Stat.FreeDualWield));
      var two = Give(p, "SledgeIron");
      var shield = Give(p, "ShieldWood");
      // The two-hander goes on first and the shield second, so the log shows whether both hands
      // stay filled.
      p.EquipItem(two);
      p.EquipItem(shield);
      yield return new WaitForSecondsRealtime(0.4f);
      Line(
        $"  heavy grip: right {p.m_rightItem?.m_dropPrefab?.name}, left {p.m_leftItem?.m_dropPrefab?.name}");
      yield return Shot("heavy-grip", 0.25f);
      // Two axes.
      Clear(p);
      var a1 = Give(p, "AxeBronze");
      var a2 = Give(p, "AxeIron");
      // The axes are equipped one at a time with a wait between them, so the second equip meets
      // the first already in hand.
      p.EquipItem(a1);
      yield return new WaitForSecondsRealtime(0.2f);
      p.EquipItem(a2);
      yield return new WaitForSecondsRealtime(0.4f);
      Line(
        $"  free pair: right {p.m_rightItem?.m_dropPrefab?.name}, left {p.m_leftItem?.m_dropPrefab?.name}, off hand {Grips.OffHand(p)?.m_dropPrefab?.name}");
      // One boar, struck with the pair.
      var boars = Boars(p, 1, 1.5f, 1.4f);
      yield return new WaitForSecondsRealtime(ArenaFlat);
      Calm(boars);
      Face(p, boars[0], true);
      // Health and the off-hand blow count are read before the swing. The log reports the
      // differences afterwards.
      var hp = boars[0].GetHealth();
      var blows = Grips.OffHandBlows;
      // The attack starts with no target and relies on the earlier facing toward the boar.
      p.StartAttack((Character)null, false);
      Line($"  attack animation: {p.m_currentAttack?.m_attackAnimation}");
      yield return Shot("pair-swing", ArenaBumpsMax);
      yield return new WaitForSecondsRealtime(ArenaFlat);
      // A destroyed boar compares equal to null in Unity, so it prints as dead instead of
      // throwing.
      Line($"  boar health {hp:0} -> {(boars[0] != null ? boars[0].GetHealth().ToString("0") : "dead")}, off-hand blows +{Grips.OffHandBlows - blows}");
      Gone(boars);
      // Two staves must not make a pair.
      Clear(p);
      var staff = Give(p, "StaffFireball");
      var st2 = Give(p, "StaffIceShards");
      p.EquipItem(staff);
      yield return new WaitForSecondsRealtime(0.2f);
      // The second staff is equipped with the same pairing rows still active, so the log shows
      // whether a staff lands in the left hand.
      p.EquipItem(st2);
      yield return new WaitForSecondsRealtime(ArenaBumpsMax);
      Line($"  two staves: right {p.m_rightItem?.m_dropPrefab?.name}, left {p.m_leftItem?.m_dropPrefab?.name} (must not be a staff pair)");
      // Two axes, then the rows removed.
      Clear(p);
      p.EquipItem(Give(p, "AxeBronze"));
      yield return new WaitForSecondsRealtime(0.2f);
      p.EquipItem(Give(p, "AxeIron"));
      yield return new WaitForSecondsRealtime(0.2f);
      // Clearing the rows and refreshing equipment makes the pairing rule be checked again against
      // the two worn axes.
      Rows();
      Equipment.Refresh();
      yield return new WaitForSecondsRealtime(ArenaBumpsMax);
      Line($"  operators removed: left {p.m_leftItem?.m_dropPrefab?.name ?? "empty"}");
    }

    /// <summary>
    /// Two shields worn together, shot from the front and from the side.
    /// </summary>
    private static IEnumerator TwoShields(Player p) {
      Clear(p);
      // DualShield is the only row set, so wearing both shields depends on it alone.
      Rows(new Mod(Stat.DualShield));
      var w = Give(p, "ShieldWood");
      var b = Give(p, "ShieldBronzeBuckler");
      p.EquipItem(w);
      yield return new WaitForSecondsRealtime(0.2f);
      p.EquipItem(b);
      yield return new WaitForSecondsRealtime(0.5f);
      Line($"  right {p.m_rightItem?.m_dropPrefab?.name}, left {p.m_leftItem?.m_dropPrefab?.name}");
      yield return Shot("two-shields", 0.4f);
      // The player turns 90° for the side shot and back by 90° afterwards, so the facing is left
      // unchanged.
      p.transform.rotation = Quaternion.Euler(0, p.transform.eulerAngles.y + 90f, 0);
      yield return Shot("two-shields-side", 0.4f);
      p.transform.rotation = Quaternion.Euler(0, p.transform.eulerAngles.y - 90f, 0);
    }
  }
}
