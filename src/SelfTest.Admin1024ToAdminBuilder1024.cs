/*
 * Runs three coroutine self-tests against the live game world. Each one spawns prefabs or
 * creatures near the player, changes the player's passive rows or world keys, waits for the game
 * to react, and then checks the outcome, passing q by reference to every check. Spawned objects
 * and changed keys are undone in finally blocks, so cleanup still runs if a check throws.
 * Admin1024Step runs several unrelated checks in sequence and clears and resets rows between them,
 * so one check's modifiers never reach the next. Every method is bracketed by ErrStart and ErrStop
 * and ends by logging a summary built from q.bad.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using PassiveTree.Gear;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree {
    public static partial class SelfTest {
        /// <summary>
        /// Chains several unrelated checks: free building with the chest mastery, boss immunity to
        /// fire penetration, tool-slot swaps, affix limits, thorns scheduling and dungeon icons.
        /// </summary>
        private static IEnumerator Admin1024Step(Player p) {
            ErrStart();
            HitCase q = new HitCase();
            ZoneSystem z = ZoneSystem.instance;
            // Remembers the world's original free-build key so the finally block can put back
            // exactly that state, whichever mode the test leaves behind.
            bool freeBuildKey = z.GetGlobalKey(GlobalKeys.NoBuildCost);
            GameObject peaceArea = null;
            GameObject blockStation = null;
            try {
                Clear(p);
                Rows(new Mod(Stat.ChestsBuilding, 1f, false));
                // An empty chest goes in front and a workbench to the right, so the chest mastery
                // has a nearby container with nothing in it to draw from.
                peaceArea = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"),
                    p.transform.position + p.transform.forward * 2f, Quaternion.identity);
                blockStation = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_workbench"),
                    p.transform.position + p.transform.right * 2f, Quaternion.identity);
                // Gives the spawned pieces a second to settle before any requirement is checked.
                yield return W(1f);
                Piece build = ZNetScene.instance.GetPrefab("woodwall").GetComponent<Piece>();
                // Paid mode first: the character was just cleared and carries no materials, so
                // CanBuild must fail and gives the baseline.
                z.RemoveGlobalKey(GlobalKeys.NoBuildCost);
                yield return W(ArenaBumpsMax);
                Report(!p.HaveRequirements(build, Player.RequirementMode.CanBuild), "t1703 paid build without materials stays unavailable", ref q);
                // Recipe knowledge is recorded in paid mode so the next step can prove that
                // toggling free build leaves it unchanged.
                bool knownAfterPaidMode = p.HaveRequirements(build, Player.RequirementMode.IsKnown);
                z.SetGlobalKey(GlobalKeys.NoBuildCost);
                yield return W(ArenaBumpsMax);
                // With the key set and the ChestsBuilding row active, the wall must be buildable
                // even though the nearby chest is empty.
                Report(p.HaveRequirements(build, Player.RequirementMode.CanBuild), "t1703 free build with empty nearby chest is available", ref q);
                Report(p.HaveRequirements(build, Player.RequirementMode.IsKnown) == knownAfterPaidMode, "t1703 free building does not change recipe knowledge", ref q);
                // Rows with no arguments drops the mastery; the free-build key alone must still
                // allow building.
                Rows();
                yield return W(ArenaBumpsMax);
                Report(p.HaveRequirements(build, Player.RequirementMode.CanBuild), "t1703 free build without chest mastery remains available", ref q);
            } finally {
                // Restores the key to its original value rather than always removing it.
                if (freeBuildKey) z.SetGlobalKey(GlobalKeys.NoBuildCost); else z.RemoveGlobalKey(GlobalKeys.NoBuildCost);
                if (peaceArea != null) ZNetScene.instance.Destroy(peaceArea);
                if (blockStation != null) ZNetScene.instance.Destroy(blockStation);
                Clear(p);
                Rows();
            }
            Rows();
            yield return W(ArenaBumpsMax);
            Character boss = null;
            try {
                // The protected boss phase is spawned 25 units ahead, facing back toward the
                // player.
                boss = RcSpawn("FrozenKing_p2", p.transform.position + p.transform.forward * 25f, -p.transform.forward);
                yield return W(2f);
                Report(boss != null, "t1714 protected boss phase exists", ref q);
                if (boss != null) {
                    float full = boss.GetHealth();
                    HitData firePenetration = new HitData { m_point = boss.GetCenterPoint() };
                    firePenetration.m_damage.m_fire = 100f;
                    firePenetration.SetAttacker(p);
                    // Penetration values with a first component of 2 are attached to the fire hit,
                    // so this hit has both fire damage and penetration.
                    Penetration.Set(firePenetration, new PenetrationValues(2f, 0f, 0f, 0f), false);
                    boss.Damage(firePenetration);
                    yield return W(2f);
                    // Any loss above 0.1 health counts as the phase being hurt.
                    Report(Mathf.Abs(boss.GetHealth() - full) < 0.1f, "t1714 fire penetration cannot hurt the protected phase", ref q);
                    // Health is read again so the untyped hit is measured from its own baseline.
                    full = boss.GetHealth();
                    HitData ordinary = new HitData { m_point = boss.GetCenterPoint() };
                    ordinary.m_damage.m_damage = 1000f;
                    boss.Damage(ordinary); yield return W(0.5f);
                    // The loss must be 1000 within 1, e.g. starting at 5000 the boss must end
                    // between 3999 and 4001.
                    Report(Mathf.Abs(full - boss.GetHealth() - 1000f) < 1f, "t1714 untyped encounter damage still removes 1000 health", ref q);
                }
            } finally {
                if (boss != null) ZNetScene.instance.Destroy(boss.gameObject);
            }
            Clear(p);
            Rows();
            Inventory inventory = p.GetInventory();
            ItemDrop.ItemData initialTool = GiveRaw(p, "Hammer");
            // The hammer goes into an empty tool slot first, so the next assignment has to swap.
            Report(State.Assign(p, Slot.Tool0, initialTool), "t1690 initial tool enters empty slot", ref q);
            // Reads back the item the slot actually holds, so later identity comparisons use that
            // object.
            initialTool = Cells.At(p, Slot.Tool0);
            ItemDrop.ItemData returnedTool = GiveRaw(p, "Hoe");
            // Records the hoe's backpack cell and the item count before the swap, so the check can
            // require the old tool in exactly that cell with nothing added or lost.
            Vector2i returnedPosition = returnedTool.m_gridPos; int before1690 = inventory.GetAllItems().Count;
            Report(State.Assign(p, Slot.Tool0, returnedTool), "t1690 backpack tool swaps into occupied slot", ref q);
            Report(Cells.At(p, Slot.Tool0) == returnedTool && inventory.GetItemAt(returnedPosition.x, returnedPosition.y) == initialTool && inventory.GetAllItems().Count == before1690, "t1690 both original items preserved at exchanged positions", ref q);
            ItemDrop.ItemData invalidTool = GiveRaw(p, "SwordBronze");
            // A sword is not a tool: Assign must return false and leave the hoe in the slot.
            Report(!State.Assign(p, Slot.Tool0, invalidTool) && Cells.At(p, Slot.Tool0) == returnedTool, "t1690 invalid tool is refused without replacing the current tool", ref q);
            Clear(p);
            Rows();
            // The catalog is ensured before its affix list is searched.
            LootCatalog.Ensure();
            ItemDrop.ItemData fracturingStaff = GiveRaw(p, "StaffClusterbomb");
            ItemDrop.ItemData sword1715 = GiveRaw(p, "SwordBronze");
            // Find returns null when no affix has this stat; the null test comes first, so the
            // check fails instead of throwing.
            LootCatalog.AffixDef criticalAffix = LootCatalog.Affixes.Find(affix => affix.Mods.Exists(m => m.Stat == Stat.CritChance));
            Report(criticalAffix != null && !criticalAffix.UsableOn(ItemTags.Of(fracturingStaff)) && criticalAffix.UsableOn(ItemTags.Of(sword1715)), "t1715 alternate-attack critical affix rejected for fracturing staff, retained for sword", ref q);
            Clear(p);
            Rows();
            // Reflection reaches Run and the static next dictionary, which maps each touched
            // character to the time of its next thorns hit.
            var thornsRun = AccessTools.Method(typeof(ContactThorns), "Run");
            var thornsNext = (Dictionary<Character, float>)AccessTools.Field(typeof(ContactThorns),"next").GetValue(null);
            // Two passes: recovery 0 must schedule the next hit 1s after contact, and recovery 1,
            // shown as 100% in the message, must schedule it 0.5s after.
            for (int recovery = 0; recovery < 2; recovery++)
            {
                Rows(new Mod(Stat.Thorns, 30f, false) { Form = Form.Flat }, new Mod(Stat.CooldownRecoveryPct, recovery, false) { Overs = new[] { Subject.PassiveEffect } });
                yield return W(ArenaBumpsMax);
                // The greydwarf is placed 0.6 units ahead so it is already touching the player.
                Character contact = RcSpawn("Greydwarf", p.transform.position + p.transform.forward * 0.6f, -p.transform.forward);
                try
                {
                    Report(contact != null, "t1735 contact target exists", ref q);
                    // Skipping a pass here still runs the finally block, which does nothing for a
                    // null contact.
                    if (contact == null) continue;
                    // Disabling the AI keeps the greydwarf in place and passive, so only thorns
                    // changes its health.
                    MonsterAI contactAi=contact.GetComponent<MonsterAI>(); if(contactAi!=null) contactAi.enabled=false;
                    // start is taken just before Run, and due minus start must match the expected
                    // delay within LumClipMax.
                    float before=contact.GetHealth(),start=Time.time; thornsRun.Invoke(null,new object[]{p,Progress.Current.Stats});
                    float expectedDelay=recovery==0?1f:0.5f;
                    Report(thornsNext.TryGetValue(contact,out float due)&&Mathf.Abs(due-start-expectedDelay)<LumClipMax,
                        "t1735 actual contact schedules "+(due-start).ToString("0.00")+"s with "+(recovery*100)+"% recovery (expected "+expectedDelay.ToString("0.00")+"s)",ref q);
                    yield return W(0.2f);
                    Report(contact.GetHealth()<before,"t1735 contact actually deals thorns damage",ref q);
                }
                finally
                {
                    // The entry is removed before the destroy so the static dictionary keeps no
                    // stale key for the next pass or a later run.
                    if (contact != null) { thornsNext.Remove(contact); ZNetScene.instance.Destroy(contact.gameObject); }
                }
            }
            Clear(p); Rows();
            // A null prefab name becomes empty so StartsWith cannot throw; matches are counted
            // case-insensitively.
            int treasure=0; foreach(ZoneSystem.ZoneLocation treasureLocation in z.m_locations)
            { string treasureName=treasureLocation.m_prefabName??""; if(treasureName.StartsWith("BearCave",StringComparison.OrdinalIgnoreCase) || treasureName.StartsWith("Mistlands_DvergrBossEntrance",StringComparison.OrdinalIgnoreCase)){
                string iconId=MapSight.DungeonIconId(treasureName); Report(iconId!=null && MapIconRegistry.Icon(iconId)!=null,"t1681 "+treasureName+": "+iconId+", icon loaded",ref q); treasure++; } }
            // At least two matching native locations must have been found and checked.
            Report(treasure>=2,"t1681 native cave/citadel locations checked: "+treasure,ref q);
            Line("  admin1024: "+(q.bad==0?"OK":q.bad+" problem(s)")); Line("  errors: "+ErrStop());
        }

        // the t1696 boss weapons: every boss weapon must be registered in both databases and must survive
        // an actual pickup and equip cycle with its prefab intact
        private static IEnumerator AdminBoss1024Step(Player p) {
            ErrStart();
            LootCase q = new LootCase();
            MonolithBoss.Def[] defs = MonolithBoss.All;
            for (int d = 0; d < defs.Length; ++d)
            {
                MonolithBoss.Def def = defs[d];
                // One boss is instantiated per definition, GbClear units ahead of the player.
                GameObject npcObj = UnityEngine.Object.Instantiate(MonolithBoss.Prefab(def),
                    p.transform.position + p.transform.forward * GbClear, Quaternion.identity);
                try
                {
                    Humanoid npc = npcObj.GetComponent<Humanoid>();
                    // inert components: nothing may fight the pickup cycle
                    MonsterAI ai = npcObj.GetComponent<MonsterAI>();
                    if (ai != null) ai.enabled = false;
                    yield return W(ArenaBumpsMax);
                    int checkedItems = 0;
                    // Only items whose name starts with the boss name plus an underscore count as
                    // that boss's weapons; null entries and other gear are skipped.
                    Humanoid.ItemSet[] sets = npc.m_randomSets;
                    for (int s = 0; s < sets.Length; ++s)
                    {
                        GameObject[] items = sets[s].m_items;
                        for (int i = 0; i < items.Length; ++i)
                        {
                            GameObject weaponPrefab = items[i];
                            if (weaponPrefab == null || !weaponPrefab.name.StartsWith(def.Name + "_")) continue;
                            ++checkedItems;
                            // The same prefab object must come back from both the item database
                            // and the network scene.
                            Ok(ObjectDB.instance.GetItemPrefab(weaponPrefab.name) == weaponPrefab
                                && ZNetScene.instance.GetPrefab(weaponPrefab.name) == weaponPrefab,
                                "t1696 registered in item and network databases: " + weaponPrefab.name, ref q);
                            ItemDrop.ItemData item = npc.PickupPrefab(weaponPrefab, 0, false);
                            Ok(item != null && item.m_dropPrefab != null, "t1696 actual pickup retains prefab: " + weaponPrefab.name, ref q);
                            // A failed pickup is already recorded above, so equipping is skipped
                            // for that weapon.
                            if (item == null) continue;
                            npc.EquipItem(item, false); npc.SetupVisEquipment(npc.m_visEquipment, false);
                            yield return W(0.1f); // let the equipment synchronization observe the completed setup
                        }
                    }
                    // Fails when no weapon in any set matched the boss prefix.
                    Ok(checkedItems > 0, "t1696 exercised boss weapons: " + def.Name + " count " + checkedItems, ref q);
                }
                finally
                {
                    // Each boss is destroyed before the next definition is spawned.
                    if (npcObj != null) ZNetScene.instance.Destroy(npcObj);
                }
            }
            // the native StoneGolem kit must not carry PT_ weapons (t1696)
            foreach (Humanoid.ItemSet golemSet in ZNetScene.instance.GetPrefab("StoneGolem").GetComponent<Humanoid>().m_randomSets)
                foreach (GameObject golemItem in golemSet.m_items)
                    Ok(golemItem == null || !golemItem.name.StartsWith("PT_"), "t1696 native StoneGolem weapon is unchanged", ref q);
            Line("  adminboss1024: " + (q.bad == 0 ? "OK" : q.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        // the t1712 Careful Builder branch: one owned WearNTear must block damage on both the sender path
        // and the owning-peer RPC body, while a native unowned (Creator 0) piece and creature damage stay untouched.
        // Everything spawned is destroyed before the character is restored.
        private static IEnumerator AdminBuilder1024Step(Player p) {
            ErrStart();
            WearCase q = new WearCase();
            Clear(p);
            Rows();
            // Moves to the arena before anything is placed.
            yield return ToArena(p);
            GameObject other = null;
            GameObject natural = null;
            Character creature = null;
            try {
                // The main floor is kept in q.obj, so the finally block reaches it through q.
                q.obj = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("wood_floor"),
                    p.transform.position + Vector3.right * 4f, Quaternion.identity);
                Piece piece = q.obj.GetComponent<Piece>();
                Wd View = default;
                View.wear = q.obj.GetComponent<WearNTear>();
                View.zdo = q.obj.GetComponent<ZNetView>().GetZDO();
                // Setting the creator to the player's ID makes this floor an owned piece.
                piece.SetCreator(p.GetPlayerID(), Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
                // ihd reads the floor through View; the first read is the baseline before any hit.
                float full = Hp(ref View);
                View.wear.Damage(Blow(p, ref q));
                yield return W(0.2f);
                Report((Hp(ref View) < full), "t1712 ordinary player attacks still damage buildings without mastery", ref q);
                // The CarefulBuilder row is added only after the unprotected hit has been checked.
                Rows(new Mod(Stat.CarefulBuilder, 1f, false));
                yield return W(0.2f);
                full = Hp(ref View);
                View.wear.Damage(Blow(p, ref q));
                yield return W(0.2f);
                Report((Hp(ref View) == full), "t1712 mastery blocks damage on sender path", ref q);
                // Calls RPC_Damage directly with a sender of 0 to take the owning-peer path,
                // bypassing the sender-side Damage call.
                AccessTools.Method(typeof(WearNTear), "RPC_Damage").Invoke(View.wear, new object[] { 0L, Blow(p, ref q) });
                Report((Hp(ref View) == full), "t1712 owning peer RPC path also blocks damage", ref q);
                other = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("wood_floor"),
                    p.transform.position + Vector3.right * 6f, Quaternion.identity);
                // A creator ID offset by 123 stands for another player's piece; Blocks is asked
                // directly without dealing damage.
                other.GetComponent<Piece>().SetCreator(p.GetPlayerID() + 123L, Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
                Report(CarefulBuilder.Blocks(other.GetComponent<WearNTear>(), Blow(p, ref q)), "t1712 other players' buildings are protected too", ref q);
                natural = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("wood_floor"),
                    p.transform.position + Vector3.right * 10f, Quaternion.identity);
                // This floor never gets SetCreator, so its creator must read 0 and Blocks must
                // refuse to protect it.
                Report((natural.GetComponent<Piece>().GetCreator() == 0L && !CarefulBuilder.Blocks(natural.GetComponent<WearNTear>(), Blow(p, ref q))), "t1712 natural unowned pieces remain damageable", ref q);
                creature = RcSpawn("Boar", p.transform.position + Vector3.right * 8f, Vector3.forward);
                // The boar's hit lands while the mastery is still active, and it must still reduce
                // health.
                View.wear.Damage(Blow(creature, ref q));
                yield return W(0.2f);
                Report((Hp(ref View) < full), "t1712 creature damage remains enabled", ref q);
                // The baseline is taken again after the creature hit, so the last check measures
                // only the player's hit.
                full = Hp(ref View);
                Rows(); // mastery removed: the player can harm the structure again
                View.wear.Damage(Blow(p, ref q));
                yield return W(0.2f);
                Report((Hp(ref View) < full), "t1712 removing mastery restores player damage", ref q);
            } finally {
                // Everything spawned is destroyed before Clear and Rows restore the character.
                if (q.obj != null) ZNetScene.instance.Destroy(q.obj);
                if (other != null) ZNetScene.instance.Destroy(other);
                if (natural != null) ZNetScene.instance.Destroy(natural);
                if (creature != null) ZNetScene.instance.Destroy(creature.gameObject);
                Clear(p);
                Rows();
            }
            Line("  adminbuilder1024: " + (q.bad == 0 ? "OK" : q.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
