/*
 * Two in-game self-test coroutines that drive live game objects and tally failed checks in a local
 * counter passed by reference to every check. Run works through several independent blocks:
 * building with no build cost, damage to a protected boss phase, tool-slot swapping, affix
 * eligibility, contact thorns timing, and map icons for native dungeon locations. RunBossEquipment
 * spawns each monolith boss, picks up and equips its own weapons, and then checks that the stock
 * StoneGolem's weapon sets carry no PT_ items. Each block builds its own setup, removes what it
 * spawned in finally, and calls Clear and Rows before the next block, so blocks do not depend on
 * each other. ErrStart and ErrStop bracket each run, and the final lines report the problem count
 * and the error summary.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Blocks run in a fixed order and yield between steps, so it must be driven as a coroutine
        /// rather than enumerated in one go.
        /// </summary>
        public static IEnumerator Run(Player p)
        {
            ErrStart();
            int bad = 0;
            ZoneSystem zone = ZoneSystem.instance;
            // Records the world's no-build-cost key before the test changes it, so the finally
            // block can put back exactly the state the player had.
            bool oldKing = zone.GetGlobalKey(GlobalKeys.NoBuildCost);
            GameObject freeChest = null, paidBench = null;
            try
            {
                Clear(p);
                // Installs a single ChestsBuilding modifier of 1 for the building checks; the
                // later Rows() call with no arguments is used to test the case without it.
                Rows(new Mod(Stat.ChestsBuilding, 1f));
                freeChest = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), p.transform.position + p.transform.forward * 2f, Quaternion.identity);
                paidBench = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_workbench"), p.transform.position + p.transform.right * 2f, Quaternion.identity);
                yield return W(1f);
                // The piece is taken from the prefab list rather than the spawned objects, so the
                // checks run against its recipe alone.
                Piece workbench = ZNetScene.instance.GetPrefab("woodwall").GetComponent<Piece>();
                // The key is removed first so the normal paid path is measured as a baseline, and
                // the short wait lets the change settle before HaveRequirements is asked.
                zone.RemoveGlobalKey(GlobalKeys.NoBuildCost);
                yield return W(0.3f);
                F(!p.HaveRequirements(workbench, Player.RequirementMode.CanBuild), "t1703 paid build without materials stays unavailable", ref bad);
                // Recipe knowledge is captured under normal rules so it can be compared after free
                // building is switched on.
                bool normalKnown = p.HaveRequirements(workbench, Player.RequirementMode.IsKnown);
                zone.SetGlobalKey(GlobalKeys.NoBuildCost);
                yield return W(0.3f);
                F(p.HaveRequirements(workbench, Player.RequirementMode.CanBuild), "t1703 free build with empty nearby chest is available", ref bad);
                F(p.HaveRequirements(workbench, Player.RequirementMode.IsKnown) == normalKnown, "t1703 free building does not change recipe knowledge", ref bad);
                Rows();
                yield return W(0.3f);
                // Runs after the modifier rows are cleared, so a pass shows that free building
                // does not depend on chest mastery.
                F(p.HaveRequirements(workbench, Player.RequirementMode.CanBuild), "t1703 free build without chest mastery remains available", ref bad);
            }
            finally
            {
                // Restores the key to its recorded state whether the checks passed, failed or
                // threw.
                if (oldKing) zone.SetGlobalKey(GlobalKeys.NoBuildCost);
                else zone.RemoveGlobalKey(GlobalKeys.NoBuildCost);
                if (freeChest != null) ZNetScene.instance.Destroy(freeChest);
                if (paidBench != null) ZNetScene.instance.Destroy(paidBench);
                Clear(p);
                Rows();
            }
            Rows();
            yield return W(0.3f);
            // The boss is spawned 25 units ahead and faces the player.
            Character std = RcSpawn("FrozenKing_p2", p.transform.position
                + p.transform.forward * 25f, -p.transform.forward);
            try
            {
                yield return W(2f);
                F(std != null, "t1714 protected boss phase exists", ref bad);
                if (std != null) {
                    float protectedHealth = std.GetHealth();
                    HitData fire = new HitData();
                    fire.m_point = std.GetCenterPoint();
                    fire.m_damage.m_fire = 100f;
                    fire.SetAttacker(p);
                    // Fire penetration of 2 is attached to a 100-fire hit; the test expects the
                    // protected phase's health to move by less than 0.1 anyway.
                    Penetration.Set(fire,
                        new PenetrationValues(2f, 0f, 0f, 0f));
                    std.Damage(fire);
                    yield return W(2f);
                    F(Mathf.Abs(std.GetHealth() - protectedHealth) < 0.1f,
                        "t1714 fire penetration cannot hurt the protected "
                        + "phase", ref bad);
                    // The baseline is re-read so the untyped hit is measured on its own: for
                    // example, 5000 before and 4000 after gives a drop of exactly 1000, within the
                    // 1 tolerance.
                    protectedHealth = std.GetHealth();
                    HitData cheat = new HitData();
                    cheat.m_point = std.GetCenterPoint();
                    cheat.m_damage.m_damage = 1000f;
                    std.Damage(cheat);
                    yield return W(0.5f);
                    F(Mathf.Abs(protectedHealth - std.GetHealth() -
                        1000f) < 1f,
                        "t1714 untyped encounter damage still removes "
                        + "1000 health", ref bad);
                }
            }
            finally
            {
                // Runs even if a check above threw, so the spawned boss never outlives the test.
                if (std != null) ZNetScene.instance.Destroy(std.gameObject);
            }
            Clear(p);
            Rows();
            {
                Inventory inv = p.GetInventory();
                ItemDrop.ItemData firstTool = GiveRaw(p, "Hammer");
                F(Gear.State.Assign(p, Gear.Slot.Tool0, firstTool), "t1690 initial tool enters empty slot", ref bad);
                // Reads back what the slot actually holds after assignment, so the swap check
                // compares against the slot's item rather than the reference handed in.
                firstTool = Gear.Cells.At(p, Gear.Slot.Tool0);
                ItemDrop.ItemData secondTool = GiveRaw(p, "Hoe");
                // The hoe's backpack cell is saved before the swap; a correct exchange leaves the
                // hammer in that same cell and the inventory item count unchanged.
                Vector2i secondPosition = secondTool.m_gridPos;
                int beforeCount = inv.GetAllItems().Count;
                F(Gear.State.Assign(p, Gear.Slot.Tool0, secondTool), "t1690 backpack tool swaps into occupied slot", ref bad);
                F(Gear.Cells.At(p, Gear.Slot.Tool0) == secondTool &&
                  inv.GetItemAt(secondPosition.x, secondPosition.y) == firstTool
                  && inv.GetAllItems().Count == beforeCount,
                    "t1690 both original items preserved at exchanged positions", ref bad);
                // A sword is not a tool, so assignment must fail and the hoe must stay in the
                // slot.
                ItemDrop.ItemData invalid = GiveRaw(p, "SwordBronze");
                F(!Gear.State.Assign(p, Gear.Slot.Tool0, invalid) &&
                  Gear.Cells.At(p, Gear.Slot.Tool0) == secondTool,
                    "t1690 invalid tool is refused without replacing the current tool", ref bad);
                Clear(p);
                Rows();
            }
            {
                // Ensure is called first so the affix list is filled before Find searches it.
                PassiveTree.Loot.LootCatalog.Ensure();
                ItemDrop.ItemData staff = GiveRaw(p, "StaffClusterbomb");
                ItemDrop.ItemData sword = GiveRaw(p, "SwordBronze");
                // Finds the first craft affix that alters the alternate attack; a null result
                // counts as a failure rather than a crash because of the null check below.
                var critical = PassiveTree.Loot.LootCatalog.Affixes.Find(a =>
                    a.Kind == PassiveTree.Loot.AffixKind.Craft &&
                    a.Altered == PassiveTree.Loot.AltClass.AlternateAttack);
                F(critical != null && !critical.UsableOn(
                      PassiveTree.Loot.ItemTags.Of(staff))
                  && critical.UsableOn(PassiveTree.Loot.ItemTags.Of(sword)),
                    "t1715 alternate-attack critical affix rejected for fracturing staff, retained for sword", ref bad);
                Clear(p);
                Rows();
            }
            {
                // The thorns routine and its schedule dictionary are reached through reflection so
                // the test can call one pass directly and inspect the next-contact time per
                // target.
                MethodInfo thorns = AccessTools.Method(typeof(ContactThorns), "Run",
                    null, null);
                Dictionary<Character, float> next = (Dictionary<Character, float>)
                    AccessTools.Field(typeof(ContactThorns), "next").GetValue(null);
                // Two passes: cooldown recovery of 0, then 1, which the message reports as 100%.
                for (int offMilli = 0; offMilli < 2; offMilli++)
                {
                    // Flat thorns of 30 plus cooldown recovery limited to passive effects.
                    Rows(new Mod(Stat.Thorns, 30f) { Form = Form.Flat },
                         new Mod(Stat.CooldownRecoveryPct, offMilli) {
                             Overs = new Subject[] {
                                 Subject.PassiveEffect } });
                    yield return W(0.3f);
                    // The target is placed 0.6 units ahead so it counts as touching the player.
                    Character small = RcSpawn("Greydwarf", p.transform.position
                        + p.transform.forward * 0.6f, -p.transform.forward);
                    try
                    {
                        F(small != null, "t1735 contact target exists", ref bad);
                        // continue still runs the finally below, so a failed spawn leaves nothing
                        // behind.
                        if (small == null) continue;
                        MonsterAI monsterAi = small.GetComponent<MonsterAI>();
                        // AI is turned off so the target stays in contact range during the wait.
                        if (monsterAi != null) monsterAi.enabled = false;
                        float oldHealth = small.GetHealth();
                        float at = Time.time;
                        thorns.Invoke(null, new object[] { p, Progress.Current.Stats });
                        // The test expects the 1 s contact interval at 0 recovery to halve to 0.5
                        // s at 1 (100%), measured from the time taken just before the call.
                        float expected = offMilli == 0 ? 1f : 0.5f, scheduled;
                        F(next.TryGetValue(small, out scheduled) &&
                            Mathf.Abs(scheduled - at - expected) < LumClipMax,
                            string.Format("t1735 actual contact schedules {0:0.00}s with {1}% recovery (expected {2:0.00}s)",
                                scheduled - at, offMilli * 100, expected), ref bad);
                        yield return W(0.2f);
                        F(small.GetHealth() < oldHealth,
                            "t1735 contact actually deals thorns damage", ref bad);
                    }
                    finally
                    {
                        if (small != null)
                        {
                            // The target's entry is removed from the shared schedule before the
                            // object is destroyed, so the next pass starts with no leftover entry.
                            next.Remove(small);
                            ZNetScene.instance.Destroy(small.gameObject);
                        }
                    }
                }
                Clear(p);
                Rows();
            }
            {
                int checked3 = 0;
                // Only native BearCave and Mistlands_DvergrBossEntrance locations are examined; a
                // null prefab name is treated as empty and skipped.
                foreach (var loc in zone.m_locations)
                {
                    string loc_pn = loc.m_prefabName ?? "";
                    if (!loc_pn.StartsWith("BearCave",
                            StringComparison.OrdinalIgnoreCase) &&
                        !loc_pn.StartsWith("Mistlands_DvergrBossEntrance",
                            StringComparison.OrdinalIgnoreCase)) continue;
                    string iconId = MapSight.DungeonIconId(loc_pn);
                    F(iconId != null && UI.MapIconRegistry.Icon(iconId)
                        != null, "t1681 "
                        + loc_pn + ": " + iconId + ", icon loaded", ref bad);
                    checked3++;
                }
                // At least two matches are required, so a world with none of these locations fails
                // instead of passing with nothing checked.
                F(checked3 >= 2, string.Format(
                    "t1681 native cave/citadel locations checked: {0}",
                    checked3), ref bad);
                Line("  admin1024: " + (bad != 0 ? bad + " problem(s)" : "OK"));
                Line("  errors: " + ErrStop());
            }
        }

        /// <summary>
        /// Each boss is spawned 12 units ahead with its AI turned off, so equipping is not
        /// disturbed by movement or combat.
        /// </summary>
        public static IEnumerator RunBossEquipment(Player p)
        {
            ErrStart(); int bad = 0;
            MonolithBoss.Def[] defs = MonolithBoss.All;
            for (int bi = 0; bi < defs.Length; bi++)
            {
                MonolithBoss.Def def = defs[bi];
                GameObject prefab = MonolithBoss.Prefab(def);
                GameObject mob = UnityEngine.Object.Instantiate(prefab,
                    p.transform.position + p.transform.forward * 12f,
                    Quaternion.identity);
                try
                {
                    Humanoid h = mob.GetComponent<Humanoid>();
                    MonsterAI ai = mob.GetComponent<MonsterAI>();
                    if (ai != null) ai.enabled = false;
                    yield return W(0.3f);
                    int exercised = 0;
                    foreach (Humanoid.ItemSet set in h.m_randomSets)
                    {
                        foreach (GameObject w in set.m_items)
                        {
                            // Only weapons named with the boss's name plus an underscore are
                            // exercised; empty entries and other items are skipped.
                            if (w == null || !w.name.StartsWith(def.Name + "_"))
                                continue;
                            exercised++;
                            // Both lookups must return the very same prefab object, not merely one
                            // with the same name.
                            F(ObjectDB.instance.GetItemPrefab(w.name) == w
                              && ZNetScene.instance.GetPrefab(w.name) == w,
                                "t1696 registered in item and network databases: " + w.name,
                                ref bad);
                            // A null pickup is counted as a failure and then skipped, since it
                            // cannot be equipped.
                            ItemDrop.ItemData pickup = h.PickupPrefab(w, 0, false);
                            F(pickup != null && pickup.m_dropPrefab != null,
                                "t1696 actual pickup retains prefab: " + w.name,
                                ref bad);
                            if (pickup == null) continue;
                            h.EquipItem(pickup, false);
                            // Visual equipment is refreshed after each equip, and the short wait
                            // lets it apply before the next weapon.
                            h.SetupVisEquipment(h.m_visEquipment, false);
                            yield return W(0.1f);
                        }
                    }
                    // A boss with no matching weapons fails here rather than passing with nothing
                    // checked.
                    F(exercised > 0, "t1696 exercised boss weapons: "
                        + def.Name + " count " + exercised, ref bad);
                }
                finally
                {
                    if (mob != null) ZNetScene.instance.Destroy(mob);
                }
            }
            // The stock golem prefab is inspected directly; every item in its sets must be empty
            // or lack the PT_ prefix.
            GameObject native = ZNetScene.instance.GetPrefab("StoneGolem");
            foreach (Humanoid.ItemSet set in native.GetComponent<Humanoid>()
                         .m_randomSets)
                foreach (var w in set.m_items)
                    F(w == null || !w.name.StartsWith("PT_"),
                        "t1696 native StoneGolem weapon is unchanged", ref bad);
            Line("  adminboss1024: "
                + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
