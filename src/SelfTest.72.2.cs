using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using PassiveTree.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace PassiveTree
{
    public static partial class SelfTest
    {

        // ---- t2011: essences are no weapons, bombs stay bombs ---------

        private static IEnumerator T2011Step(Player p)
        {
            ErrStart();
            acBad = 0;
            Clear(p);
            foreach (string essence in new[] { "PT_EssenceRime", "PT_EssenceTar" })
            {
                ItemDrop.ItemData item = Give(p, essence);
                if (item == null) { Ac(false, "no " + essence); continue; }
                WeaponProfile prof = WeaponAffixes.For(item, true, false, null);
                Ac(prof.Kind == WeaponKind.None && WeaponAffixes.IsNotWeapon(essence),
                    $"{essence}: weapon kind {prof.Kind} (None expected), marked not a weapon {WeaponAffixes.IsNotWeapon(essence)}");
            }
            foreach (string bomb in new[] { "PT_BombRime", "PT_BombTar" })
            {
                ItemDrop.ItemData item = Give(p, bomb);
                if (item == null) { Ac(false, "no " + bomb); continue; }
                Ac(WeaponAffixes.For(item, true, false, null).Kind == WeaponKind.Bombs,
                    $"{bomb} stays a bomb: {WeaponAffixes.For(item, true, false, null).Kind}");
            }
            yield return W(0.2f);
            Clear(p);
            Line("  t2011: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        // ---- t2180: point defaults move once, chests pay through their owner ---------

        private static IEnumerator T2180Step(Player p)
        {
            ErrStart();
            exBad = 0;
            Clear(p);
            Rows(Array.Empty<Mod>());
            p.SetGodMode(true);
            yield return ToArena(p);
            int oldBoss = Plugin.PointsPerBoss.Value;
            int oldMonolith = Plugin.PointsPerMonolith.Value;
            int oldVersion = Plugin.ConfigVersion.Value;
            Plugin.PointsPerBoss.Value = 5;
            Plugin.PointsPerMonolith.Value = 5;
            // At version 36 the move must do nothing: values a host set after the move (5, 5) stay
            // as they are.
            Plugin.ConfigVersion.Value = 36;
            Plugin.MoveOldPointDefaults();
            Ex(Plugin.PointsPerBoss.Value == 5 && Plugin.PointsPerMonolith.Value == 5,
                $"a host's chosen 5 survives the next launch: boss {Plugin.PointsPerBoss.Value}, monolith {Plugin.PointsPerMonolith.Value} (expected 5, 5)");
            // At version 35 the file counts as older than the move. The defaults move once (boss
            // 4, monolith 3) and the version is raised to 36, so a second launch leaves them
            // alone.
            Plugin.ConfigVersion.Value = 35;
            Plugin.MoveOldPointDefaults();
            Ex(Plugin.PointsPerBoss.Value == 4 && Plugin.PointsPerMonolith.Value == 3 && Plugin.ConfigVersion.Value == 36,
                $"a file from before the move goes once: boss {Plugin.PointsPerBoss.Value}, monolith {Plugin.PointsPerMonolith.Value}, version {Plugin.ConfigVersion.Value} (expected 4, 3, 36)");
            // The real config values come back before the chest checks, so a failing assertion
            // later cannot leave the test values in the host's file.
            Plugin.PointsPerBoss.Value = oldBoss;
            Plugin.PointsPerMonolith.Value = oldMonolith;
            Plugin.ConfigVersion.Value = oldVersion;
            Ex(Conveniences.CountRule(false, false, false, true), "a box owned by a nearby player counts (paid through the owner)");
            Ex(!Conveniences.CountRule(false, false, false, false), "a box nobody can pay from does not count (t2164)");
            Ex(Conveniences.CountRule(true, false, false, false) && Conveniences.CountRule(false, true, false, false), "a box we own or may claim counts");
            Ex(!Conveniences.CountRule(false, true, true, false), "our own open box of someone else's does not count by the claim rule");
            GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"),
                p.transform.position + p.transform.forward * 3f, Quaternion.identity);
            yield return W(0.6f);
            Container chest = go.GetComponent<Container>();
            long me = ZNet.GetUID();
            chest.GetInventory().AddItem("Wood", 10, 1, 0, 0L, "", false, false);
            yield return W(0.2f);
            ZDO zdo = chest.m_nview.GetZDO();
            // Setting the owner to our UID plus 777 picks a UID that matches no connected player,
            // so OwnerHere must say false.
            zdo.SetOwner(me + 777L);
            Ex(!Conveniences.OwnerHere(chest), "owner far away (no such player here): not paid through him");
            zdo.SetOwner(me);
            // Plays the owner's side of the payment: with the chest back under our UID, taking 3
            // of the 10 wood should leave 7.
            Conveniences.TestOwnerPayRpc(chest, "$item_wood", 3, -1);
            yield return W(0.3f);
            int inHand = chest.GetInventory().CountItems("$item_wood", -1, true);
            Inventory record = new Inventory("t2180", null, 5, 5);
            // The stored ZDO item record is read back on its own, to show the payment wrote the
            // chest's saved inventory and not just the live copy: 7 in hand and 7 in the record.
            record.Load(new ZPackage(zdo.GetByteArray(ZDOVars.s_items, null)));
            Ex(inHand == 7 && record.CountItems("$item_wood", -1, true) == 7,
                $"the owner's end of the payment took 3 of 10 and wrote the box: {inHand} in hand, {record.CountItems("$item_wood", -1, true)} in the record (expected 7, 7)");
            ZNetScene.instance.Destroy(go);
            Clear(p);
            Rows(Array.Empty<Mod>());
            Line("  t2180: " + (exBad == 0 ? "OK" : exBad + " FAIL(s)") + "; errors: " + ErrStop());
            Line("  t2180 not covered here: a chest owned by another connected player (needs two clients)");
        }

        private static int[] T17R(string k)
        {
            // Creates the counters for a kind on first use. Index 0 counts damage calls, 1 attack
            // hits among them, 2 hits offered to phantoms, 3 attack hits offered and 4 melee
            // attack hits offered.
            if (!t17Rec.TryGetValue(k, out int[] r)) t17Rec[k] = r = new int[] { 0, 0, 0, 0, 0 };
            return r;
        }

        private static void T17Dmg(Character __instance, HitData hit)
        {
            if (t17Target == null || __instance != t17Target || hit == null) return;
            // Phantom strike damage goes under its own key, so it does not add to the count of the
            // hit that set it off.
            int[] rec = T17R(Phantoms.Is(hit) ? "phantom strike" : t17Kind);
            rec[0]++;
            if (HitKinds.IsAttackHit(hit)) rec[1]++;
        }

        private static void T17Apply(Character __instance, HitData hit)
        {
            // Only counts while Combat.BleedTick is set, so these bleed ticks land under the
            // current kind next to the damage counts from T17Dmg.
            if (!Combat.BleedTick || t17Target == null || __instance != t17Target || hit == null) return;
            int[] rec = T17R(t17Kind);
            rec[0]++;
            if (HitKinds.IsAttackHit(hit)) rec[1]++;
        }

        private static void T17Offered(Character target, HitData hit)
        {
            if (t17Target == null || target != t17Target || hit == null) return;
            int[] rec = T17R(Phantoms.Is(hit) ? "phantom strike" : t17Kind);
            rec[2]++;
            if (HitKinds.IsAttackHit(hit)) rec[3]++;
            if (HitKinds.IsMeleeAttackHit(hit)) rec[4]++;
        }

        private static IEnumerable<CodeInstruction> T17AltT(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo getKey = AccessTools.Method(typeof(Input), "GetKey", new[] { typeof(KeyCode) });
            MethodInfo alt = AccessTools.Method(typeof(SelfTest), "T17Alt");
            foreach (CodeInstruction ins in instructions)
            {
                // Only GetKey(KeyCode) calls are rerouted. Since T17Alt takes the same argument
                // and returns bool, the stack stays balanced.
                if (ins.Calls(getKey)) ins.operand = alt;
                yield return ins;
            }
        }

        private static void T17Hurt(Player p, Character c, HitData.DamageTypes dmg, Vector3 point)
        {
            if (c == null) return;
            HitData hit = new HitData
            {
                m_point = point,
                m_dir = (c.transform.position - p.transform.position).normalized,
                m_hitType = HitData.HitType.PlayerHit,
                m_damage = dmg
            };
            hit.SetAttacker(p);
            c.Damage(hit);
        }

        private static Dictionary<string, int> T17Bag(Player p)
        {
            var bag = new Dictionary<string, int>();
            foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems())
            {
                // Items are keyed by prefab name where there is one, and by shared name otherwise.
                // Stacks of the same name add up, so two stacks of 20 give 40.
                string name = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
                bag[name] = (bag.TryGetValue(name, out int had) ? had : 0) + item.m_stack;
            }
            return bag;
        }

        private static string T17Diff(Dictionary<string, int> a, Dictionary<string, int> b)
        {
            var changes = new List<string>();
            foreach (string key in a.Keys.Union(b.Keys))
            {
                int before = a.TryGetValue(key, out int x) ? x : 0;
                int after = b.TryGetValue(key, out int y) ? y : 0;
                // Each change is written with its sign, for example Wood +3 or Coal -2. Keys
                // present in only one bag count as 0 in the other.
                if (before != after) changes.Add(key + " " + (after - before).ToString("+0;-0"));
            }
            return changes.Count != 0 ? string.Join(AgComma, changes.ToArray()) : AgNone;
        }
    }
}
