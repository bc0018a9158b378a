/*
 * Runs a coroutine that checks how each quiver kind fits the character and logs every check along
 * with its screenshots. It first equips each quiver kind in turn, fills its slots with arrows and
 * shoots it from the back and the side. Then, with the last quiver kept on, it switches between
 * the two body models, tries three sets of carried gear, and drives a run and a dodge. Finally it
 * drops one of each quiver in a row ahead of the player and checks the ground model and icon
 * names. Error capture opens at the start and is read back in the closing summary line, and the
 * player is cleared before and after.
 */
using System.Collections;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Utils;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>Quiver fit checks. Each quiver kind is put on, filled with arrows and photographed from the
    /// back and the side. Then, for the male and the female body, the last quiver is photographed with
    /// nothing, a cape with chest armour, and a shield with a bow, from the back and both sides. A run and
    /// three rolls are also photographed for each body. Finally the quivers are dropped on the ground to
    /// check their models and icons, and the inventory is photographed.</summary>
    private static IEnumerator QuiverFitStep(Player p)
    {
        // Error capture opens here and is read by ErrStop in the final summary line, so both calls
        // must stay paired around the whole step.
        ErrStart();
        // The failure count starts from zero so the closing summary reflects only this step.
        acBad = 0;
        Clear(p);
        Rows();
        p.SetGodMode(true);
        yield return ToArena(p);
        GameCamera gc = GameCamera.instance;
        Vector3 fwd;
        // Fifty of each ammo kind are added up front, so the fill loop below has stacks to take 20
        // from for each slot.
        foreach (string f in new[] { "ArrowWood", "ArrowFire", "BoltBone" })
            p.GetInventory().AddItem(f, 50, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);

        foreach (Quivers.Kind kind in Quivers.Kinds)
        {
            ItemDrop.ItemData quiver = Give(p, kind.Id);
            p.EquipItem(quiver);
            yield return W(0.4f);

            // Fill each quiver slot with a different arrow kind.
            int n = PassiveTree.Gear.State.ArrowCount(p);
            // Slot i gets the ammo at fill[i], so the first slot holds wood arrows, the next fire
            // arrows, then bone bolts.
            string[] fill = { "ArrowWood", "ArrowFire", "BoltBone" };
            for (int i = 0; i < n; i++)
            {
                ItemDrop.ItemData bundle = p.GetInventory().GetAllItems().FirstOrDefault(x => x.m_dropPrefab != null && x.m_dropPrefab.name == fill[i]);
                // Slot index is QuiverSecond plus i; a slot is left empty when no stack with that
                // name is found.
                if (bundle != null) PassiveTree.Gear.Cells.MoveIn(p, PassiveTree.Gear.Slot.QuiverSecond + i, bundle, 20);
            }
            // The longer wait gives the moved ammo time to show on the worn model before it is
            // looked up.
            yield return W(1.3f);

            GameObject worn = Worn(p);
            Ac(worn, $"{kind.Id}: worn object {(worn ? worn.name : AgNone)}, model {kind.Model}");
            if (worn)
            {
                Measure(p, worn, kind.Id);
                if (gc) gc.m_distance = 2.2f;
                fwd = Fw(p);
                p.SetLookDir(fwd);
                yield return W(0.5f);
                yield return Shot($"quiver-{kind.Model}-back");
                p.SetLookDir(Quaternion.Euler(0f, 90f, 0f) * fwd);
                // The look direction turns 90 degrees while the body rotation stays on fwd, so
                // this shot shows the quiver from one side.
                p.transform.rotation = Quaternion.LookRotation(fwd);
                yield return Shot($"quiver-{kind.Model}-side");
                p.SetLookDir(fwd);
            }
        }

        // The last quiver stays on for the body checks.
        ItemDrop.ItemData last = p.GetInventory().GetAllItems().FirstOrDefault(x =>
            x.m_dropPrefab != null && x.m_dropPrefab.name == Quivers.Kinds.Last().Id);
        // The item is matched by drop prefab name against the last kind's Id; if none matches,
        // nothing is equipped here.
        if (last != null) p.EquipItem(last);

        // Model 0 is logged as male and model 1 as female, and each gets the same carry sets and
        // movement shots.
        foreach (int model in new[] { 0, 1 })
        {
            p.SetPlayerModel(model);
            yield return W(0.6f);
            string sex = model == 0 ? "male" : "female";

            // What the body carries besides the quiver: nothing, a cape with chest armour, a shield and a bow.
            (string tag, string[] carry)[] carries =
            {
                ("bare", new string[0]),
                ("cape", new[] { "CapeWolf", "ArmorWolfChest" }),
                ("shield-bow", new[] { "ShieldBanded", "BowFineWood" }),
            };
            foreach (var (tag, carry) in carries)
            {
                // Everything equipped except quivers and ammo is taken off, so each carry set
                // starts from only the quiver. The filter is copied to a list before any item is
                // unequipped.
                foreach (ItemDrop.ItemData x in p.GetInventory().GetAllItems().Where(x => x.m_equipped && !Quivers.Is(x) && x.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo).ToList()) p.UnequipItem(x);
                foreach (string c in carry)
                {
                    ItemDrop.ItemData w = Give(p, c);
                    if (w != null) p.EquipItem(w);
                }
                // Only the shield-and-bow set shows the hand items, and it gets the extra
                // ArenaFlat wait before measuring.
                if (tag == "shield-bow") { p.HideHandItems(false, false); yield return W(ArenaFlat); }
                yield return W(0.6f);
                GameObject m = Worn(p);
                if (m) Measure(p, m, $"{sex} {tag}");
                Vector3 fwd2 = Fw(p);
                if (gc) gc.m_distance = 2.2f;
                p.SetLookDir(fwd2);
                yield return W(0.5f);
                yield return Shot($"quiver-{sex}-{tag}-back");
                p.SetLookDir(Quaternion.Euler(0f, 90f, 0f) * fwd2);
                p.transform.rotation = Quaternion.LookRotation(fwd2);
                yield return Shot($"quiver-{sex}-{tag}-side");
                // The look direction turns -90 degrees for the opposite side, and the body again
                // stays on fwd2.
                p.SetLookDir(Quaternion.Euler(0f, -90f, 0f) * fwd2);
                p.transform.rotation = Quaternion.LookRotation(fwd2);
                yield return Shot($"quiver-{sex}-{tag}-side2");
                p.SetLookDir(fwd2);
            }

            // Running and rolling with the quiver on.
            foreach (ItemDrop.ItemData x in p.GetInventory().GetAllItems().Where(x => x.m_equipped && !Quivers.Is(x) && x.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo).ToList()) p.UnequipItem(x);
            foreach (ItemDrop.ItemData x in p.GetInventory().GetAllItems().Where(x => x.m_equipped && !Quivers.Is(x) && x.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo).ToList()) p.UnequipItem(x);
            fwd = Fw(p);
            p.SetLookDir(fwd);
            var cont = p.GetComponent<PlayerController>();
            // The controller component is switched off so the SetControls calls below drive the
            // character without it, and it is switched back on after the rolls.
            if (cont != null) cont.enabled = false;
            float tRoll = 0f;
            // Controls are pushed every frame until 1.5 s of unscaled time has passed, so the time
            // scale does not stretch the run.
            while (tRoll < 1.5f)
            {
                p.SetControls(fwd, false, false, false, false, false, false, false, false, true, false, false);
                yield return null;
                tRoll += Time.unscaledDeltaTime;
            }
            SelfTest.Line($"  {sex} running: speed {p.GetVelocity().magnitude:0.#} m/s");
            yield return Shot($"quiver-{sex}-run", 0f);
            p.Dodge(fwd);
            // One dodge is photographed three times, about 0.15 s apart plus shot time, as roll0,
            // roll1 and roll2.
            for (int roll = 0; roll < 3; roll++)
            {
                yield return W(0.15f);
                SelfTest.Line($"  {sex} roll {roll}: in dodge {p.InDodge()}");
                yield return Shot($"quiver-{sex}-roll{roll}", 0f);
            }

            // Zero controls stop the character before the controller takes over again.
            p.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            if (cont != null) cont.enabled = true;
            yield return W(1.0f);
        }
        // Returns to model 0, the male body, for the ground and inventory shots.
        p.SetPlayerModel(0);

        fwd = Fw(p);
        Vector3 right = Vector3.Cross(Vector3.up, fwd);
        int d = 0;
        foreach (Quivers.Kind kind in Quivers.Kinds)
        {
            // Each drop lands 2.2 m ahead and 0.4 m up, with sideways offset (d-2)*0.7 m: the
            // first at -1.4 m, the second at -0.7 m, the third at 0 m.
            Vector3 at = p.transform.position + fwd * 2.2f + right * ((d++ - 2) * 0.7f) + Vector3.up * 0.4f;
            // Because d has already been incremented, the yaw is 30, 60, 90 degrees and so on,
            // while every drop lies tipped 90 degrees on its side.
            ItemDrop drop = ItemDrop.DropItem(Give(p, kind.Id), 1, at, Quaternion.Euler(0f, 30f * d, 90f));
            MeshRenderer prop = drop ? drop.GetComponentsInChildren<MeshRenderer>(true).FirstOrDefault(x => x.name.StartsWith("PT_Model_")) : null;
            // Passes only if the drop has an enabled renderer named PT_Model_ plus the kind's
            // model; the log also names its texture.
            Ac(prop != null && prop.enabled && prop.name == "PT_Model_" + kind.Model, $"{kind.Id} on the ground: {(prop != null ? prop.name + " " + prop.sharedMaterial?.mainTexture?.name : "no model")}");
            var icon = ObjectDB.instance.GetItemPrefab(kind.Id)?.GetComponent<ItemDrop>()?.m_itemData.GetIcon();
            // The icon must come from the texture named after the kind's Id and be 64 pixels wide.
            Ac(icon != null && icon.texture != null && icon.texture.name == $"PassiveTree.item.{kind.Id}.png" && icon.rect.width == 64, $"{kind.Id} icon: {icon?.texture?.name} {icon?.rect.width}px");
        }

        // The quivers on the ground, then the inventory.
        if (gc != null) gc.m_distance = 2.5f;
        p.SetLookDir((fwd + Vector3.down * LumShare).normalized);
        yield return W(1.5f);
        p.SetLookDir((fwd + Vector3.down * LumShare).normalized);
        yield return Shot("quiver-ground", ArenaBumpsMax);
        InventoryGui.instance.Show(null);
        yield return W(1f);
        yield return Shot("quiver-inventory", ArenaBumpsMax);
        InventoryGui.instance.Hide();

        yield return W(ArenaBumpsMax);
        p.SetLookDir(fwd);
        Clear(p);
        Rows();
        // Prints OK when no check failed, otherwise the failure count, followed by what ErrStop
        // returns.
        SelfTest.Line($"  quiverfit: {(acBad == 0 ? "OK" : acBad + " FAIL(s)")}; errors: {ErrStop()}");
    }
}
