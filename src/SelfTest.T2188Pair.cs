using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using PassiveTree.Gear;
using PassiveTree.Gems;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace PassiveTree
{
    /// <summary>
    /// Automated in-game edge-case tests: builds a scratch character through the modifier pipeline,
    /// exercises tricky points and reports pass/fail lines.
    /// </summary>
    public static partial class SelfTest
    {

        /// <summary>
        /// Returns the count of a static collection field on DamageNet, or -1 when the field is
        /// absent or not a collection, so a caller can tell a missing pool from an empty one.
        /// </summary>
        static int C1029Pool(string field) => AccessTools.Field(typeof(DamageNet), field)?.GetValue(null) is System.Collections.ICollection c ? c.Count : -1;
        static IEnumerator T2188Pair(Player p)
        {
            Rows(new Mod(Stat.FreeDualWield, 1f) { Form = Form.Flat }, new Mod(Stat.CritNoBonus, 1));
            yield return W(.4f);
            // A flint knife in the main hand, then the Butcher Knife and after it a second flint knife in
            // the off hand.
            var main = GiveRaw(p, "KnifeFlint"); var butcher = GiveRaw(p, "KnifeButcher"); var other = GiveRaw(p, "KnifeFlint");
            yield return Wield(p, main, 4f); yield return W(.3f);
            // The second argument equips the item into the off hand; the assertion after the wait
            // confirms the grip really took it before any swing is measured.
            p.EquipItem(butcher, true); yield return W(.5f);
            Ac(Grips.OffHand(p) == butcher, "t2188 the pair is the flint knife and an off-hand Butcher Knife: right " + p.m_rightItem?.m_dropPrefab?.name + ", off hand " + Grips.OffHand(p)?.m_dropPrefab?.name);
            // A gem effect's weapon base: the Butcher Knife counts as fists there, whatever the item itself deals.
            float baseButcher = PassiveTree.Gems.GemRuntime.WeaponBase(p, butcher), baseMain = PassiveTree.Gems.GemRuntime.WeaponBase(p, main);
            // The item's own damage must stay above 100 while the gem base stays at fist level,
            // showing the base is chosen by the item and not read from its damage.
            Ac(baseButcher <= 10f && butcher.GetDamage().GetTotalDamage() > 100f,
                $"t2188 weapon base for a gem effect: Butcher Knife {baseButcher:0.#} (fists; the item itself deals {butcher.GetDamage().GetTotalDamage():0}), flint knife {baseMain:0.#}");
            yield return T2188Swing(p, "off-hand Butcher Knife on a wild enemy", false);

            p.UnequipItem(butcher, true); yield return W(.3f);
            p.EquipItem(other, true); yield return W(.5f);
            Ac(Grips.OffHand(p) == other, "t2188 off hand now a flint knife: " + Grips.OffHand(p)?.m_dropPrefab?.name);
            yield return T2188Swing(p, "off-hand flint knife on a wild enemy", true);
        }
        static GameObject C12Piece(string prefab, Vector3 at)
        {
            var prefabObj = ZNetScene.instance?.GetPrefab(prefab);
            // A missing prefab is reported and returns null instead of throwing, so callers must
            // check the result.
            if (prefabObj == null) { Line("  ! no prefab " + prefab); return null; }
            return UnityEngine.Object.Instantiate(prefabObj, at, Quaternion.identity);
        }
    }
    
}
