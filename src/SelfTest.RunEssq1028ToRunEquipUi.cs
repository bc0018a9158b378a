/*
 * Two coroutine self-tests that drive a live Player, write PASS/FAIL lines through Line and count
 * failures in a local counter. ErrStart and ErrStop bracket each run so the last line reports the
 * errors logged meanwhile. RunEssq1028 applies each essence or brand item to a fresh iron sword
 * through Identify.ApplyIn and logs quality, item level, property count and damage before and
 * after. RunEquipUi equips a helmet, then checks talent rows, the grown-save repair, the inventory
 * layout, the doll's head, the wisp utility cell and the HUD block. Each change is followed by a W
 * wait so the game settles before anything is measured.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree;

public static partial class SelfTest
{
  /// <summary>
  /// Runs each id on a new sword and logs what changed. Only quality is checked; item level,
  /// properties and damage are just logged.
  /// </summary>
  public static IEnumerator RunEssq1028(Player p)
  {
    ErrStart();
    var bad = 0;
    void Check(bool ok, string msg)
    {
      if (!ok)
        bad++;
      Line((ok ? "  PASS  " : "  FAIL  ") + msg);
    }
    var ids = new[] { "PT_EssenceOfFire", "PT_EssenceOfFrost", "PT_EssenceOfLightning", "PT_EssenceOfPoison", "PT_BrandEikthyr" };
    foreach (var id in ids)
    {
      // Clearing first means each id works on its own sword, not on one already changed by the
      // previous id.
      Clear(p);
      var w = Give(p, "SwordIron");
      if (w == null) { Line("  no SwordIron"); continue; }
      // Quality 3 and full durability give a known starting point, so a change shows up as 3->n in
      // the log.
      w.m_quality = 3;
      w.m_durability = w.GetMaxDurability();
      Give(p, id);
      yield return W(0.3f);
      var quality0 = w.m_quality;
      var env = PassiveTree.Loot.GearEnvelope.Of(w);
      // Without an envelope the item level comes from CraftLevel and the property count is 0, so
      // before/after stay comparable.
      var ilvl0 = env != null ? env.ItemLevel : PassiveTree.Loot.CraftLevel.Of(w);
      var nProps0 = env != null ? env.Affixes.Count : 0;
      var dmg0 = w.GetDamage().GetTotalDamage();
      // The log shows spell when it is not null, otherwise free.
      var ok = Identify.ApplyIn(p.GetInventory(), id, w, out var spell, out var free);
      yield return W(0.3f);
      var env1 = PassiveTree.Loot.GearEnvelope.Of(w);
      var ilvl1 = env1 != null ? env1.ItemLevel : PassiveTree.Loot.CraftLevel.Of(w);
      var nProps1 = env1 != null ? env1.Affixes.Count : 0;
      var dmg1 = w.GetDamage().GetTotalDamage();
      Line(string.Format("  {0}: applied {1} ({2}); quality {3}->{4}, item level {5}->{6}, properties {7}->{8}, damage {9:0.#}->{10:0.#}",
        id, ok, spell ?? free, quality0, w.m_quality, ilvl0, ilvl1, nProps0, nProps1, dmg0, dmg1));
      if (id != "PT_BrandEikthyr")
        Check(w.m_quality == quality0, string.Format("{0} keeps quality {1}", id, quality0));
    }
    Line("  essq1028: " + (bad == 0 ? "OK" : bad + " problem(s)"));
    Line("  errors: " + ErrStop());
  }

  public static IEnumerator RunEquipUi(Player p)
  {
    ErrStart();
    var bad = 0;
    void Check(bool ok, string msg)
    {
      Line((ok ? "  ok   " : "  FAIL ") + msg);
      if (!ok)
        bad++;
    }
    // Switching the module on needs a one-second wait before On is read on the next line.
    if (!PassiveTree.Gear.Module.Enabled.Value)
    {
      PassiveTree.Gear.Module.Enabled.Value = true;
      yield return W(1f);
    }
    Check(PassiveTree.Gear.Module.On, $"equipment system on: {PassiveTree.Gear.Module.On} (foreign mod: {PassiveTree.Gear.Module.Foreign ?? AgNone})");
    var gui = InventoryGui.instance;
    var inv = p.GetInventory();
    var wasUtilBar = PassiveTree.Gear.Module.UtilityRowOpen;
    Clear(p);
    var cell = Give(p, "HelmetBronze");
    yield return W(0.3f);
    p.EquipItem(cell);
    yield return W(1.5f);
    var width = inv.GetWidth();
    // the talent rows over the real UI: 1, then 0, then 2, then 0 and 1 and back
    var visible = PassiveTree.Gear.EquipRows.Visible(inv);
    var talent0 = PassiveTree.Gear.EquipRows.TalentRows;
    var height = inv.GetHeight();
    // Backpack rows that do not come from the talent. For example, 6 visible with 2 talent rows
    // gives 4 base rows.
    var talent = visible - talent0;
    var cp = cell.m_gridPos;
    Line($"  rows: backpack {visible} (talent {talent0}), height {height}, helmet at {cp}");
    var trace = new List<string>();
    // The sequence ends on talent0, so the rows should finish where they started.
    foreach (var n in new[] { 1, 0, 2, 0, 1, talent0 })
    {
      var got = PassiveTree.Gear.EquipRows.SetTalentRows(p, n);
      trace.Add(string.Format("{0}->{1}/{2}", n, PassiveTree.Gear.EquipRows.Visible(inv), inv.GetHeight()));
      // SetTalentRows may grant fewer rows than asked, so the expected count uses got. Height must
      // always be backpack plus 8. With 4 base rows and got 2 that is 6 visible and height 14. A
      // mismatch only raises bad; the trace shows it in the next message.
      if (PassiveTree.Gear.EquipRows.Visible(inv) != talent + got
        || inv.GetHeight() != PassiveTree.Gear.EquipRows.Visible(inv) + 8)
        bad++;
    }
    var backHome = PassiveTree.Gear.EquipRows.Visible(inv) == visible
      && inv.GetHeight() == height
      && cell.m_gridPos == PassiveTree.Gear.EquipRows.Pos(inv, PassiveTree.Gear.Slot.Helmet);
    Check(backHome, $"talent rows 1,0,2,0,1,back: backpack/height {string.Join(" ", trace)}; back to {PassiveTree.Gear.EquipRows.Visible(inv)}/{inv.GetHeight()}, helmet in its cell {cell.m_gridPos == PassiveTree.Gear.EquipRows.Pos(inv, PassiveTree.Gear.Slot.Helmet)} (expected {visible}/{height}, True)");
    // After a talent tick, the backpack must differ from the start only by the change in
    // TalentRows.
    TradeMechanics.TickRows(p);
    Check(PassiveTree.Gear.EquipRows.Visible(inv) == visible + (PassiveTree.Gear.EquipRows.TalentRows - talent0),
      $"talent tick with the rows attached: backpack {PassiveTree.Gear.EquipRows.Visible(inv)}, height {inv.GetHeight()} (the talent goes through the rows, never sets the height)");
    // a save with a grown row and an item in it: the repair folds the row back in, puts the helmet back in its cell and
    // the item out of the row
    visible = PassiveTree.Gear.EquipRows.Visible(inv);
    // Takes a new baseline, because the tick above may have changed the rows.
    height  = inv.GetHeight();
    talent0 = PassiveTree.Gear.EquipRows.TalentRows;
    talent  = visible - talent0;
    // Simulates a save whose backpack grew by 5 rows.
    PassiveTree.Gear.EquipRows.SimulateGrownSave(p, 5);
    var grown = inv.AddItem("Wood", 10, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
    if (grown != null)
      grown.m_gridPos = new Vector2i(3, visible + 2);
    var sheet0 = PassiveTree.Gear.EquipRows.Visible(inv);
    // Placing with the base row count must fold the grown rows back, return the helmet to its cell
    // and pull the wood into a backpack row.
    PassiveTree.Gear.EquipRows.PlaceForTest(p, talent);
    var restored = PassiveTree.Gear.EquipRows.Visible(inv) == visible
      && cell.m_gridPos == PassiveTree.Gear.EquipRows.Pos(inv, PassiveTree.Gear.Slot.Helmet)
      && grown != null && inv.ContainsItem(grown) && grown.m_gridPos.y < visible;
    Check(restored, $"grown save repaired: backpack {sheet0} -> {PassiveTree.Gear.EquipRows.Visible(inv)} (expected {visible}), helmet in its cell {cell.m_gridPos == PassiveTree.Gear.EquipRows.Pos(inv, PassiveTree.Gear.Slot.Helmet)}, wood from a grown row now at {grown?.m_gridPos} (expected a row < {visible})");
    gui.Show(null, 1);
    yield return W(ArenaFlat);
    var backpack = gui.m_playerGrid;
    var panel = ScreenRectOf(gui.m_player);
    var drawn = 0;
    var outside = 0;
    // Counts active backpack cells and those reaching more than 4 pixels above or below the player
    // panel.
    foreach (var el in backpack.m_elements)
    {
      if (el == null || !el.gameObject.activeInHierarchy)
        continue;
      drawn++;
      var r = ScreenRectOf((RectTransform)el.transform);
      if (r.yMin < panel.yMin - 4 || r.yMax > panel.yMax + 4)
        outside++;
    }
    // One drawn cell is expected per backpack row times inventory width, all inside the panel.
    Check(drawn == PassiveTree.Gear.EquipRows.Visible(inv) * width && outside == 0,
      $"inventory open: {drawn} backpack cells drawn (expected {PassiveTree.Gear.EquipRows.Visible(inv) * width}), {outside} outside the panel {R(panel)} (expected 0)");
    yield return Shot("equipui-inventory", 0.4f);
    var names = new List<string>();
    var canvas = gui.m_player.GetComponentInParent<Canvas>();
    if (canvas != null)
      foreach (var t in canvas.rootCanvas.GetComponentsInChildren<TMP_Text>(false))
      {
        // Disabled, empty or almost invisible texts cannot be off the screen in any way that
        // matters, so they are skipped.
        if (!t.enabled || string.IsNullOrEmpty(t.text) || ((Graphic)t).color.a <= 0.01f)
          continue;
        var r = ScreenRectOf(t.rectTransform);
        if (r.width <= 0f || r.height <= 0f)
          continue;
        var tb = t.textBounds;
        if (tb.size.x <= 0f)
          continue;
        // RectTransformUtility takes a null camera for overlay canvases and the canvas camera
        // otherwise.
        var cam = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
        // Screen x of the rendered text's left edge. A text counts as off screen if that edge is
        // more than 1 pixel left of the screen or its rect top is more than 1 pixel above it.
        var x = RectTransformUtility.WorldToScreenPoint(cam, t.rectTransform.TransformPoint(tb.min)).x;
        var top = r.yMax;
        if (x < -1f || top > Screen.height + 1f)
          names.Add($"{t.transform.parent?.name}/{t.name} '{t.text.Trim()}' x {x:0}");
      }
    // Only the first six offenders go into the message to keep the line short.
    Check(names.Count == 0, $"inventory texts off the screen: {names.Count} [{string.Join("; ", names.Take(6))}] (expected none)");
    yield return Shot("equipui-topleft", 0.3f);
    var sheet = PassiveTree.Gear.Module.CurrentSheet;
    var doll = sheet?.Doll;
    // Taking the helmet off lets the hair and beard be measured against the head.
    p.UnequipItem(cell);
    var hairWas = p.m_hairItem;
    var beardWas = p.m_beardItem;
    if (string.IsNullOrEmpty(p.m_hairItem) || p.m_hairItem == "HairNone")
    {
      p.m_hairItem = "Hair3";
      Line("  (character had no hair: Hair3 for the check)");
    }
    if (string.IsNullOrEmpty(p.m_beardItem) || p.m_beardItem == "BeardNone")
      p.m_beardItem = "Beard5";
    // Rebuilds the visible equipment so the new hair and beard are drawn before the doll is
    // measured.
    p.SetupVisEquipment(p.m_visEquipment, false);
    yield return W(1.5f);
    if (doll != null)
    {
      doll.Frame(0.45f, 1.62f);
      var (hair, gap, beard, under) = doll.HeadAttachment();
      // Hair must sit from 0 up to, but not including, 0.35 m from the head, and the beard below
      // 0.35 m.
      Check(gap >= 0f && gap < 0.35f && (under < 0f || under < 0.35f), $"doll head: hair {hair} {gap:0.00} m from the head, beard {beard} {under:0.00} m, cloths measured from the portrait camera {doll.AnchoredCloths} (expected < 0.35 m)");
      yield return Shot("equipui-doll-head", 0.6f);
      // Turns the portrait sideways for a side shot, then back, and measures the hair again after
      // the turn.
      sheet.TurnPortrait(90f);
      yield return Shot("equipui-doll-head-side", 0.6f);
      sheet.TurnPortrait(-90f);
      (hair, gap, beard, under) = doll.HeadAttachment();
      Check(gap >= 0f && gap < 0.35f, $"doll head after turning: hair {gap:0.00} m from the head");
      doll.Frame(0f, 0f);
    }
    else
      Check(false, "equipment window with the doll not open");
    p.m_hairItem = hairWas;
    p.m_beardItem = beardWas;
    p.SetupVisEquipment(p.m_visEquipment, false);
    // The row starts closed so the right-click below has to open it.
    PassiveTree.Gear.Module.UtilityRowOpen = false;
    // a wisp in its own cell
    var wisp = Give(p, "Demister");
    yield return W(0.6f);
    if (wisp != null)
    {
      // A right-click must put the wisp into its utility cell while it stays in the inventory. It
      // must also open the row, draw the cell and turn on SE_demister_buff.
      gui.OnRightClickItem(gui.m_playerGrid, wisp, wisp.m_gridPos);
      yield return W(ArenaFlat);
      var inState = PassiveTree.Gear.EquipRows.At(p, PassiveTree.Gear.Slot.UtilityWisp) == wisp;
      var drawnWisp = sheet != null && sheet.CellShown(PassiveTree.Gear.Slot.UtilityWisp);
      var effect = p.GetSEMan().GetStatusEffects().Any(se => se.m_name == "SE_demister_buff");
      Check(inv.ContainsItem(wisp) && inState && PassiveTree.Gear.Module.UtilityRowOpen && drawnWisp && effect, $"wisp right-clicked: in the inventory {inv.ContainsItem(wisp)}, in its cell {inState}, utility row opened {PassiveTree.Gear.Module.UtilityRowOpen}, cell drawn {drawnWisp}, its effect on {effect} (expected all True)");
      yield return Shot("equipui-wisp", 0.4f);
      // Empties the cell and assigns the same item again. Exactly one demister utility item may
      // remain, so no copy is made.
      PassiveTree.Gear.State.Clear(p, PassiveTree.Gear.Slot.UtilityWisp);
      yield return W(0.5f);
      var out1 = inv.ContainsItem(wisp) && PassiveTree.Gear.EquipRows.At(p, PassiveTree.Gear.Slot.UtilityWisp) == null;
      var in1  = PassiveTree.Gear.State.Assign(p, PassiveTree.Gear.Slot.UtilityWisp, wisp);
      yield return W(0.5f);
      Check(out1 && in1 && PassiveTree.Gear.EquipRows.At(p, PassiveTree.Gear.Slot.UtilityWisp) == wisp
        && inv.GetAllItems().Count(it => it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility
          && it.m_shared.m_equipStatusEffect != null && it.m_shared.m_equipStatusEffect.name.StartsWith("SE_demister")) == 1,
        $"wisp taken out ({out1}) and put into its cell again ({in1}): the same item, one wisp in the inventory");
    }
    gui.Hide();
    yield return W(0.8f);
    // A guardian power with no cooldown makes its HUD icon show, so it can be checked for overlap.
    p.SetGuardianPower("GP_Eikthyr");
    p.m_guardianPowerCooldown = 0f;
    yield return W(1f);
    var hud = Hud.instance;
    var blk = PassiveTree.Gear.HudCells.ScreenRect;
    var rune = DrawnRect(hud.m_gpRoot);
    var health = DrawnRect(hud.m_healthPanel);
    var food = DrawnRect(hud.m_foodBarRoot);
    // A zero-width food rect means the bar is not drawn and is ignored. The block itself must have
    // width.
    var noOverlap = blk.width > 0f && !blk.Overlaps(rune) && !blk.Overlaps(health) && (food.width <= 0f || !blk.Overlaps(food));
    Check(noOverlap, $"HUD block {R(blk)}; Forsaken power {R(rune)}, health {R(health)}, food {R(food)}; corner's right edge x {PassiveTree.Gear.HudCells.VanillaRightOnScreen:0} (expected no overlap)");
    yield return Shot("equipui-hud", 0.4f);
    // A 300-second cooldown draws the timer, and the block must still not overlap the power.
    p.m_guardianPowerCooldown = 300f;
    yield return Shot("equipui-hud-cooldown", 0.6f);
    var stayed = PassiveTree.Gear.HudCells.ScreenRect;
    var cd = DrawnRect(hud.m_gpRoot);
    Check(stayed.width > 0f && !stayed.Overlaps(cd), "HUD block " + R(stayed) + " with the power's timer " + R(cd));
    PassiveTree.Gear.Module.UtilityRowOpen = wasUtilBar;
    Line("  equipui: " + (bad == 0 ? "OK" : bad + " problem(s)"));
    Line("  errors: " + ErrStop());
  }
}
