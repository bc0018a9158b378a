/*
 * Runs three coroutine self-tests against a live player, each printing one ok or FAIL line per
 * check and ending with a problem count and the errors captured since ErrStart. fix1309 and
 * fix1369 count failures in a local counter through a local ck helper, while fixcombat1108 uses
 * the shared acBad counter through Ac. Every test changes live state (equipment, inventory, health
 * and max health, god mode, the global player damage rate) and yields waits so the game can react
 * before values are read. Clear(p) and Rows() are called before sections and between them.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using PassiveTree.Gear;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        static IEnumerator fix1309(Player p)
        {
            int bad = 0;
            // Prints the result line and bumps bad on failure; the summary at the end reads bad.
            void ck(bool ok, string msg) { Line((ok ? "    ok " : "    FAIL ") + msg); if (!ok) bad++; }
            ErrStart();
            // Collects every instance Load method on Inventory, public or not, whose first
            // parameter is a ZPackage, so each overload in the running build is checked.
            var loads = typeof(Inventory).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .Where(m => m.Name == "Load" && m.GetParameters().Length >= 1 && m.GetParameters()[0].ParameterType == typeof(ZPackage)).ToList();
            // An overload counts as patched only if it has a postfix with the given owner id whose
            // patch method is declared in a type named OnLoad.
            var patched = loads.Count(m => { var info = Harmony.GetPatchInfo(m); return info != null && info.Postfixes.Any(x => x.owner == "prirazo.pathofselnotix" && x.PatchMethod.DeclaringType?.Name == "OnLoad"); });
            // Zero overloads fails the check, as does any overload left unpatched.
            ck(loads.Count > 0 && patched == loads.Count, "t1308 Inventory.Load overloads in this game build: " + loads.Count + ", with the affix re-roll patch: " + patched);

            // t1309 HUD cells while stamina empties: the left edge must not move.
            Clear(p);
            Rows();
            yield return W(0.3f);
            // Give can return null, so the item is equipped only when it was created.
            var boot = Give(p, "BeltStrength"); if (boot != null) p.EquipItem(boot);
            Give(p, "CookedMeat");
            yield return W(1f);
            // The baseline is taken after a one-second settle, and both the lowest and highest
            // left edge start from it.
            var cells = HudCells.ScreenRect;
            var minX = cells.xMin; var maxX = cells.xMin;
            p.UseStamina(p.GetMaxStamina());
            // About sixty samples over six seconds, taken every 0.1 s, record the range of the
            // left edge.
            for (float t = 0f; t < 6f; t += 0.1f)
            {
                // Stamina is kept empty for the first second and then left to refill, so the
                // samples cover both draining and refilling.
                if (t < 1f) p.UseStamina(p.GetMaxStamina());
                yield return W(0.1f);
                var r = HudCells.ScreenRect;
                // A zero width marks a hidden HUD, and those samples are skipped so they cannot
                // widen the range.
                if (r.width > 0.0f)
                {
                    minX = Mathf.Min(minX, r.xMin); maxX = Mathf.Max(maxX, r.xMin);
                    // A screenshot is taken once t is within 0.06 of ArenaFlat.
                    if (Mathf.Abs(t - ArenaFlat) < 0.06f) yield return Shot("fix1309-stamina", 0f);
                }
            }
            // Passes when the baseline was shown and the left edge moved less than 2 units; for
            // example, edges of 100 and 101.5 pass.
            ck(cells.width > 0.0f && maxX - minX < 2.0f, "t1309 HUD cells while stamina empties and refills: x " + minX.ToString("0") + ".." + maxX.ToString("0") + " (shown " + (cells.width > 0.0f) + ", expected still)");

            // t1307 a loaded 280 of 300 with the max briefly 150: health holds at 150,
            // the 280 returns with the max, and a 50 hit after gives 280 - 50.
            p.SetMaxHealth(300f, false);
            p.SetHealth(280f);
            // Traverse writes the fields of LoadHealthKeep directly: a held value of 280 that
            // stays valid for 30 s of game time.
            var keep = Traverse.Create(typeof(LoadHealthKeep));
            keep.Field("held").SetValue(280f);
            keep.Field("until").SetValue(Time.time + 30f);
            p.SetMaxHealth(150f, false);
            // With the max cut to 150, health is expected to be clamped to 150.
            var heldLow = p.GetHealth();
            p.SetMaxHealth(300f, false);
            // Restoring the max to 300 should bring back the held 280.
            var healed = p.GetHealth();
            ck(Mathf.Abs(heldLow - 150f) < 0.5f && Mathf.Abs(healed - 280f) < 0.5f, "t1307 loaded 280 of 300, max briefly 150 without bonuses: cut to " + heldLow.ToString("0") + ", back to " + healed.ToString("0") + " when the max returns (expected 150, 280)");
            p.SetMaxHealth(300f, false);
            p.SetHealth(280f);
            keep.Field("held").SetValue(280f);
            keep.Field("until").SetValue(Time.time + 30f);
            p.SetMaxHealth(150f, false);
            // Setting 100 after the cut to 150 stands for a 50 hit, so the expected result after
            // the max returns is 280 - 50 = 230.
            p.SetHealth(100f);
            p.SetMaxHealth(300f, false);
            ck(Mathf.Abs(p.GetHealth() - 230f) < 0.5f, "t1307 with a 50 hit after the cut: " + p.GetHealth().ToString("0") + " (expected 230)");
            // Clears the held value before restoring full health.
            keep.Field("held").SetValue(-1f);
            p.SetHealth(p.GetMaxHealth());

            Clear(p);
            Rows(new Mod(Stat.BoundGear, 1f));
            yield return W(0.4f);
            var cape = Give(p, "CapeDeerHide");
            var helmet = Give(p, "HelmetLeather");
            // This custom data entry is the mark that CraftPathfinder.Backpack is expected to
            // detect on the cape.
            cape.m_customData["AdventureBackpacks#AdventureBackpacks.Components.BackpackComponent"] = "true";
            p.EquipItem(cape);
            p.EquipItem(helmet);
            yield return W(0.6f);

            // t1297 the grave takes the marked cape (a backpack); the worn helmet stays.
            {
            // The prefab's own item data carries no mark and acts as the negative case.
            var plain = ObjectDB.instance.GetItemPrefab("CapeDeerHide").GetComponent<ItemDrop>().m_itemData;
            ck(CraftPathfinder.Backpack(cape) && !CraftPathfinder.Backpack(plain) && !CraftPathfinder.Backpack(helmet), "t1297 backpack recognised: marked cape " + CraftPathfinder.Backpack(cape) + ", plain cape " + CraftPathfinder.Backpack(plain) + ", helmet " + CraftPathfinder.Backpack(helmet));
            // Existing graves are recorded first so the one made by CreateTombStone can be picked
            // out by reference.
            var olds = UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).ToList();
            p.CreateTombStone();
            yield return W(0.8f);
            // A grave is new when no recorded grave is the same object; the comparison is by
            // reference, not by equality.
            bool beyond(TombStone g) { return olds.Find((TombStone o) => ReferenceEquals(o, g)) == null; }
            var newGrave = UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).FirstOrDefault(beyond);
            var gr = newGrave != null ? newGrave.GetComponent<Container>().GetInventory() : null;
            // The backpack counts as kept if the grave holds the same cape object or any item with
            // the given shared name.
            bool kept = gr != null && gr.ContainsItem(cape) || gr != null && gr.GetAllItems().Any((ItemDrop.ItemData d) => d.m_shared.m_name == "ae_fe_pouch_name");
            ck(newGrave != null && kept && p.GetInventory().ContainsItem(helmet) && p.IsItemEquiped(helmet), "t1297 death with Grave Tether: grave " + (newGrave != null ? "made" : AgNone) + ", backpack in the grave " + kept + ", helmet kept and worn " + p.IsItemEquiped(helmet));
            // The grave is destroyed so later tests do not find it.
            if (newGrave != null) ZNetScene.instance.Destroy(newGrave.gameObject);
            Clear(p);
            Rows();
            cape = null; helmet = null;
            }

            // t1296 a node that refunds for free costs nothing, another keystone does.
            {
            // pyre is the first node carrying an AlwaysBurning mod. socket is the first keystone
            // other than pyre that FreeRefund rejects.
            var pyre = Tree.Nodes.Values.FirstOrDefault((Node n) => n.Mods != null && n.Mods.Any((Mod m) => m.Key == Stat.AlwaysBurning));
            var socket = Tree.Nodes.Values.FirstOrDefault((Node n) => n.Size == NodeSize.Keystone && n != pyre && !Progress.FreeRefund(n));
            // Missing nodes print as -1 so the message still shows which lookup failed.
            ck(pyre != null && Progress.NodeCost(pyre) == 0 && socket != null && Progress.NodeCost(socket) > 0, "t1296 refund cost: " + pyre?.Name + " " + (pyre != null ? Progress.NodeCost(pyre) : -1) + " (expected 0), " + socket?.Name + " " + (socket != null ? Progress.NodeCost(socket) : -1) + " (expected > 0)");
            }

            Line("  fix1309: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
            yield break;
        }

        /// <summary>Unequip-all on a grave whose chest takes nothing must finish and leave both worn.</summary>
        static IEnumerator fix1369(Player p)
        {
            int bad = 0;
            void ck(bool ok, string msg) { Line((ok ? "    ok " : "    FAIL ") + msg); if (!ok) bad++; }
            ErrStart();
            Clear(p);
            Rows();
            yield return W(0.3f);
            var inv = p.GetInventory();
            var helm = GiveRaw(p, "HelmetLeather");
            var chest = GiveRaw(p, "ArmorLeatherChest");
            p.EquipItem(helm);
            p.EquipItem(chest);
            // The wait lets the equip settle before EquipRows.Holds is read.
            yield return W(1.5f);
            var bothWorn = EquipRows.Holds(p, helm) && EquipRows.Holds(p, chest);
            p.UnequipItem(helm, false);
            p.UnequipItem(chest, false);
            var stuffed = 0;
            // Fills every empty cell in the visible rows with a Stone at that exact position and
            // counts how many were added, so nothing is left free to take the items.
            for (int y = 0; y < EquipRows.Visible(inv); y++)
                for (int x = 0; x < inv.m_width; x++)
                    if (inv.GetItemAt(x, y) == null && inv.AddItem("Stone", 1, 1, 0, 0L, "", new Vector2i(x, y), false, false, true) != null) stuffed++;
            // WearBackForTest runs with the items unequipped and the backpack full; the wait gives
            // it time before the checks.
            EquipRows.WearBackForTest();
            yield return W(1.5f);

            // Any HelmetLeather lying in the world counts as dropped, and a single one fails the
            // check.
            var dropped = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Count(d => d.m_itemData.m_prefab != null && d.m_itemData.m_prefab.name == "HelmetLeather");
            // Passes only when both items were held before the test, are worn again, are still in
            // the inventory and nothing was dropped.
            ck(bothWorn && p.IsItemEquiped(helm) && p.IsItemEquiped(chest) && inv.ContainsItem(helm) && inv.ContainsItem(chest) && dropped == 0,
               "t1369 grave take-all with a full backpack (" + stuffed + " stones): helmet worn " + p.IsItemEquiped(helm) + ", chest worn " + p.IsItemEquiped(chest) + ", in cells before " + bothWorn + ", dropped " + dropped + " (expected worn, nothing dropped)");

            // t1377 the world keys are synced.
            ck(WorldKeys.Synced, "t1377 world keys synced on this machine " + WorldKeys.Synced + ", " + WorldKeys.Count + " keys");

            Clear(p);
            Rows();
            Line("  fix1369: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
            yield break;
        }

        /// <summary>Kills by a minion, a throwing death handler, a body stuck as dead, and damage numbers under a damage rate.</summary>
        static IEnumerator fixcombat1108(Player p)
        {
            ErrStart();
            // Reset here because the final summary reports acBad for this run.
            acBad = 0;
            Clear(p);
            Rows();
            yield return ToArena(p);
            // God mode keeps the player alive through the volleys and hits.
            p.SetGodMode(true);
            var fwd = RcOpen(p, 25f);
            int view = LayerMask.GetMask("terrain", "static_solid", "Default", "piece");
            if (Ballista.PiecePrefab == null)
            {
                Ac(false, "no ballista prefab");
            }
            else
            {
                // The TestNoDrain setting is saved, turned off for the volleys and restored
                // afterwards.
                bool noDrain = Ballista.TestNoDrain;
                Ballista.TestNoDrain = false;
                yield return RangeVolley(p, fwd, view, "CrossbowArbalest", "BoltIron", 3);
                // The second crossbow volley runs only when that item prefab exists.
                if (ObjectDB.instance.GetItemPrefab("CrossbowWood_TW") != null)
                    yield return RangeVolley(p, fwd, view, "CrossbowWood_TW", "BoltBone", 3);
                else
                    Line("  info Therzie Warfare is not installed: another mod's crossbow not run");
                Ballista.TestNoDrain = noDrain;
            }

            Clear(p);
            // The skeleton is spawned 9 units ahead, then tamed with its AI disabled so it stays
            // put as the killer for MinionKill.
            var minion = Mob(p, "Skeleton", Ground(p.transform.position + fwd * 9f));
            if (minion != null)
            {
                minion.SetTamed(true);
                var minionAi = minion.GetComponent<BaseAI>();
                if (minionAi != null) minionAi.enabled = false;
            }

            var victim = SpawnVictim(p, fwd, view);
            yield return W(0.4f);
            if (victim != null)
            {
                MinionKill(p, minion, victim);
                yield return W(1f);
                // After a Unity object is destroyed it compares equal to null, so null here means
                // the victim was removed.
                Ac(victim == null, "killed by a minion, it left the world");
            }

            var thrower = SpawnVictim(p, fwd, view);
            yield return W(0.4f);
            if (thrower != null)
            {
                // The added handler throws on death; the check is that the body still leaves the
                // world.
                thrower.m_onDeath += () => throw new InvalidOperationException("self-test: a death handler that throws after the drop");
                MinionKill(p, minion, thrower);
                yield return W(1f);
                Ac(thrower == null, "a death handler threw after the drop: it still left the world");
            }

            var stuck = SpawnVictim(p, fwd, view);
            yield return W(0.4f);
            if (stuck != null)
            {
                // StuckRemoved must rise by exactly one, so a second removal also fails.
                int removedBefore = DeathGuard.StuckRemoved;
                // Zero health in the ZDO and the dead flag are set directly, without a real death,
                // to leave the body marked dead.
                stuck.m_nview.GetZDO().Set(ZDOVars.s_health, 0f);
                stuck.m_isDead = true;
                float start = Time.time;
                // Polls every 0.2 s for up to 9 s.
                while (stuck != null && Time.time - start < 9f)
                    yield return W(0.2f);
                // The message names 5 to 7 s, but the check only requires removal within the 9 s
                // loop.
                Ac(stuck == null && DeathGuard.StuckRemoved == removedBefore + 1, "a body left marked dead was removed after " + (Time.time - start).ToString("0.0") + " s (5 to 7)");
            }

            if (minion != null) ZNetScene.instance.Destroy(minion.gameObject);
            var dummy = Mob(p, "Greyling", Ground(p.transform.position + fwd * 4f));
            if (dummy != null)
            {
                var dummyAi = dummy.GetComponent<BaseAI>();
                if (dummyAi != null) dummyAi.enabled = false;
                // 5000 health and default damage modifiers keep the 20 slash hit from killing the
                // dummy or being changed by resistances.
                dummy.SetMaxHealth(5000f);
                dummy.SetHealth(5000f);
                dummy.m_damageModifiers = default(HitData.DamageModifiers);
                yield return W(0.3f);
                // The global rate is saved, set to 0.5 for one hit and restored right after the
                // health is read.
                float rate = Game.m_playerDamageRate;
                Game.m_playerDamageRate = 0.5f;
                float before = dummy.GetHealth();
                var hit = new HitData { m_point = dummy.GetCenterPoint(), m_dir = fwd };
                hit.m_damage.m_slash = 20f;
                hit.SetAttacker(p);
                // -1 keeps a stale number from passing if no new number is shown.
                DamageNumbers.LastShown = -1f;
                dummy.Damage(hit);
                yield return W(0.5f);
                float lost = before - dummy.GetHealth();
                Game.m_playerDamageRate = rate;
                // Passes when the shown number is within 0.3 of the health lost; for example, if
                // 10 was lost, the number must fall between 9.7 and 10.3.
                Ac(lost > 0f && Mathf.Abs(DamageNumbers.LastShown - lost) < 0.3f, "under a damage rate of 0.5 the number " + DamageNumbers.LastShown.ToString("0.##") + " is the health lost " + lost.ToString("0.##"));
                ZNetScene.instance.Destroy(dummy.gameObject);
            }
            else
            {
                Ac(false, "no greyling");
            }

            Line("  fixcombat1108: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }
    }
}
