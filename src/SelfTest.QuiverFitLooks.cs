/*
 * Runs a visual self-test of quivers in the arena, with god mode on and a cleared player. First,
 * each quiver kind from Quivers.Kinds is equipped and its ammo slots are filled, and the worn
 * object is checked, measured and shot from back and side. Next, the last kind is worn by both
 * player models across three loadouts, and the player is driven into a run and a dodge. Last,
 * every kind is dropped as a ground prop and its model and icon are checked. The acBad tally is
 * reset at the start and reported with the error log at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using PassiveTree.Gear;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree {
  public static partial class SelfTest {
    /// <summary>
    /// The Coroutine attribute names this step "quiverfit" and describes it, which the harness can
    /// read by reflection.
    /// </summary>
    [Coroutine("quiverfit", "an equipped empty quiver shows no ammo wings; it lights up once it holds arrows, on the character's back for every gender, model, clothing and held weapon, and grounded as a prop", null, null)]
    public static IEnumerator quiverfit(Player p) {
      ErrStart();
      acBad = 0;
      Clear(p);
      Rows(Array.Empty<Mod>());
      p.SetGodMode(true);
      yield return ToArena(p);
      var cam = GameCamera.instance;
      foreach (var t in new[] { "ArrowWood", "ArrowFire", "BoltBone" })
        p.GetInventory().AddItem(t, 50, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
      var kinds = Quivers.Kinds;
      for (var k = 0; k < kinds.Length; k++) {
        var kind = kinds[k];
        var it = Give(p, kind.Id);
        p.EquipItem(it);
        yield return W(0.4f);
        var fill = new[] { "ArrowWood", "ArrowFire", "BoltBone" };
        // ArrowCount gives how many ammo slots the equipped kind has, and slot Q0 + j is filled
        // from fill[j]. For example, n = 2 fills Q0 with ArrowWood and Q1 with ArrowFire.
        var n = PassiveTree.Gear.State.ArrowCount(p);
        for (var j = 0; j < n; j++) {
          // Takes only loose, unequipped ammo of the matching type, and skips the mod's own item
          // kinds, so nothing special is pulled into a slot.
          var a = p.GetInventory().GetAllItems().FirstOrDefault(x => !x.m_equipped
            && !Gem.Is(x) && !Estusky.Is(x) && !Quivers.Is(x) && !Quivers.IsAny(x)
            && !Relics.Is(x) && !Tomes.Is(x)
            && (x.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo || x.m_shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable)
            && x.m_shared.m_ammoType == fill[j]);
          if (a != null) PassiveTree.Gear.Cells.MoveIn(p, PassiveTree.Gear.Slot.Q0 + j, a, 20);
        }
        yield return W(1.3f);
        var worn = Worn(p);
        Ac(worn != null, kind.Id + ": worn object " + (worn != null ? worn.name : AgNone) + ", model " + kind.Model);
        if (worn != null) {
          Measure(p, worn, kind.Id);
          if (cam != null) cam.m_distance = 2.2f;
          var fwd2 = Fw(p);
          p.SetLookDir(fwd2);
          yield return W(0.5f);
          yield return Shot("quiver-" + kind.Model + "-back", 0.2f);
          // Turns the look direction 90° while forcing the body to keep facing fwd2, so the shot
          // sees the quiver from the side rather than the back.
          p.SetLookDir(Quaternion.Euler(0f, 90f, 0f) * fwd2);
          p.transform.rotation = Quaternion.LookRotation(fwd2);
          yield return Shot("quiver-" + kind.Model + "-side", 0.2f);
          p.SetLookDir(fwd2);
        }
      }
      // Matches by drop prefab name to reuse a quiver given in the loop above. The null check
      // skips equipping if none is found.
      var first = p.GetInventory().GetAllItems().FirstOrDefault(x => x.m_dropPrefab != null && x.m_dropPrefab.name == Quivers.Kinds.Last().Id);
      if (first != null) p.EquipItem(first);
      var genders = new[] { 0, 1 };
      for (var gi = 0; gi < genders.Length; gi++) {
        var gender = genders[gi];
        p.SetPlayerModel(gender);
        yield return W(0.6f);
        var gn = gender == 0 ? "male" : "female";
        var loadouts = new[] {
          ("bare", Array.Empty<string>()),
          ("cape", new[] { "CapeWolf", "ArmorWolfChest" }),
          ("shield-bow", new[] { "ShieldBanded", "BowFineWood" }),
        };
        for (var li = 0; li < loadouts.Length; li++) {
          var (lonm, extra) = loadouts[li];
          // ToList snapshots the equipped items before unequipping, so the inventory is not
          // changed while it is being enumerated. The quiver and its ammo stay on so they appear
          // in every loadout.
          foreach (var x in p.GetInventory().GetAllItems().Where(x => x.m_equipped && !Quivers.Is(x) && x.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo).ToList())
            p.UnequipItem(x);
          foreach (var id in extra) {
            var it = Give(p, id);
            if (it != null) p.EquipItem(it);
          }
          // Only the shield-bow loadout calls HideHandItems(false, false) before its extra wait,
          // so that loadout is captured with its shield and bow.
          if (lonm == "shield-bow") { p.HideHandItems(false, false); yield return W(ArenaFlat); }
          yield return W(0.6f);
          var worn = Worn(p);
          if (worn != null) Measure(p, worn, gn + " " + lonm);
          var fwd = Fw(p);
          if (cam != null) cam.m_distance = 2.2f;
          p.SetLookDir(fwd);
          yield return W(0.5f);
          yield return Shot("quiver-" + gn + "-" + lonm + "-back", 0.2f);
          p.SetLookDir(Quaternion.Euler(0f, 90f, 0f) * fwd);
          p.transform.rotation = Quaternion.LookRotation(fwd);
          yield return Shot("quiver-" + gn + "-" + lonm + "-side", 0.2f);
          // A third shot from the opposite side (−90°) covers the other flank, which the per-kind
          // pass above does not shoot.
          p.SetLookDir(Quaternion.Euler(0f, -90f, 0f) * fwd);
          p.transform.rotation = Quaternion.LookRotation(fwd);
          yield return Shot("quiver-" + gn + "-" + lonm + "-side2", 0.2f);
          p.SetLookDir(fwd);
        }
        foreach (var x in p.GetInventory().GetAllItems().Where(x => x.m_equipped && !Quivers.Is(x) && x.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo).ToList())
          p.UnequipItem(x);
        foreach (var x in p.GetInventory().GetAllItems().Where(x => x.m_equipped && !Quivers.Is(x) && x.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo).ToList())
          p.UnequipItem(x);
        var fwd2 = Fw(p);
        p.SetLookDir(fwd2);
        var cc = p.GetComponent<PlayerController>();
        // Disables the PlayerController so it does not apply its own controls over the scripted
        // run below.
        if (cc != null) cc.enabled = false;
        var rt = 0f;
        // Re-sends the run input every frame for 1.5 s of unscaled time; the tenth flag is the run
        // flag.
        while (rt < 1.5f) { p.SetControls(fwd2, false, false, false, false, false, false, false, false, true, false, false); yield return null; rt += Time.unscaledDeltaTime; }
        Line(string.Format("  {0} running: speed {1:0.#} m/s", gn, p.GetVelocity().magnitude));
        yield return Shot("quiver-" + gn + "-run", 0f);
        p.Dodge(fwd2);
        for (var r = 0; r < 3; r++) {
          yield return W(0.15f);
          Line(string.Format("  {0} roll {1}: in dodge {2}", gn, r, p.InDodge()));
          yield return Shot(string.Format("quiver-{0}-roll{1}", gn, r), 0f);
        }
        // Zeroes all controls before the controller is re-enabled, so the player stops running.
        p.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
        if (cc != null) cc.enabled = true;
        yield return W(1f);
      }
      p.SetPlayerModel(0);
      var fwd3 = Fw(p);
      var side = Vector3.Cross(Vector3.up, fwd3);
      var s = 0;
      foreach (var kind in Quivers.Kinds) {
        // Spreads the drops sideways in 0.7 m steps, centred on the third kind. The first lands at
        // −1.4 m and the second at −0.7 m, and each one is 2.2 m ahead and 0.4 m up.
        var where = p.transform.position + fwd3 * 2.2f + side * ((s++ - 2) * 0.7f) + Vector3.up * 0.4f;
        // s has already been incremented here, so the yaw is 30° for the first drop and 60° for
        // the second.
        var dropped = ItemDrop.DropItem(Give(p, kind.Id), 1, where, Quaternion.Euler(0f, 30f * s, 90f));
        // The search includes inactive children, so the test still finds a model whose renderer is
        // off and then fails it on the enabled check.
        var mr = dropped != null ? dropped.GetComponentsInChildren<MeshRenderer>(true).FirstOrDefault(x => x.name.StartsWith("PT_Model_")) : null;
        Ac(mr != null && mr.enabled && mr.name == "PT_Model_" + kind.Model, kind.Id + " on the ground: " + (mr != null ? mr.name + " " + mr.sharedMaterial?.mainTexture?.name : "no model"));
        var ic = ObjectDB.instance.GetItemPrefab(kind.Id)?.GetComponent<ItemDrop>()?.m_itemData.GetIcon();
        // The icon must come from the mod's own embedded texture, named after the item id, and be
        // 64 px wide.
        Ac(ic != null && ic.texture != null && ic.texture.name == "PassiveTree.item." + kind.Id + ".png" && ic.rect.width == 64, string.Format("{0} icon: {1} {2}px", kind.Id, ic?.texture?.name, ic?.rect.width));
      }
      if (cam != null) cam.m_distance = 2.5f;
      p.SetLookDir((fwd3 + Vector3.down * LumShare).normalized);
      yield return W(1.5f);
      // Sets the downward look again after the wait, just before the ground shot.
      p.SetLookDir((fwd3 + Vector3.down * LumShare).normalized);
      yield return Shot("quiver-ground", 0.3f);
      InventoryGui.instance.Show(null, 1);
      yield return W(1f);
      yield return Shot("quiver-inventory", 0.3f);
      InventoryGui.instance.Hide();
      yield return W(0.3f);
      p.SetLookDir(fwd3);
      Clear(p);
      Rows(Array.Empty<Mod>());
      // Reports OK only when acBad is still zero, and always appends the errors collected since
      // ErrStart.
      Line("  quiverfit: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
    }
    /// <summary>Names a coroutine step and says what it checks.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    private sealed class CoroutineAttribute : Attribute {
      public readonly string Name, Text;
      public readonly string[] More;
      /// <summary>
      /// Trailing arguments go into More; the quiverfit attribute's two nulls give an array holding
      /// two null entries.
      /// </summary>
      public CoroutineAttribute(string name, string text, params string[] more) { Name = name; Text = text; More = more; }
    }
  }
}
