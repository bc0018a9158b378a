/*
 * Coroutine self-tests that drive a live player through in-game scenarios. SwingScopeTest gives
 * and wields one weapon prefab, then swaps the active mod rows four times, waiting briefly after
 * each swap. It compares readings under a two-handed-scoped damage row with those under an
 * unscoped row and a two-handed plus melee row, expecting a gain only when gets is true. OldThings
 * runs a chain of separate probes and writes each result as a log line: damage conversion, loot
 * roll counts, thorns, path gating, jewel focus, the disenchant list, knife throwing and chest
 * defences. Rows passed to Rows are read back through Progress.Current.Stats after a wait.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using PassiveTree.Loot;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Checks whether a damage row scoped to TwoHanded reaches the given weapon prefab. gets
        /// states the expected answer: true means the scoped row must act like an unscoped one,
        /// false means it must change nothing.
        /// </summary>
        internal static IEnumerator SwingScopeTest(Player p, string prefab, bool gets)
        {
            zu scope = default(zu);
            scope.p = p;
            // The player is cleared and the rows are emptied before anything is measured, so
            // earlier steps leave no rows behind.
            Clear(scope.p);
            Rows();
            yield return W(.3f);
            // If the prefab is missing, one failed check is recorded and the coroutine ends before
            // any item is given.
            if (ObjectDB.instance.GetItemPrefab(prefab) == null)
            {
                B1027d(false, "no prefab " + prefab);
                yield break;
            }

            scope.w = Give(scope.p, prefab);
            if (scope.w == null)
            {
                B1027d(false, "could not give " + prefab);
                yield break;
            }

            // Wields for up to 4 seconds. Any attack still running afterwards is stopped and
            // cleared so it cannot overlap the measurements below.
            yield return Wield(scope.p, scope.w, 4f);
            if (((Humanoid)scope.p).m_currentAttack != null)
            {
                ((Humanoid)scope.p).m_currentAttack.Stop();
                ((Humanoid)scope.p).m_currentAttack = null;
            }

            Attack attack = scope.w.m_shared.m_attack;
            // ranged feeds WeaponAffixes.For and HitContext.Of and picks which composite check
            // runs at the end.
            scope.ranged = ProjectileMods.IsProjectileAttack(attack);
            WeaponProfile profile = WeaponAffixes.For(scope.w, scope.ranged, false, (Humanoid)scope.p);
            // Baseline set with only the CritNoBonus row. The num and num2 read under it are the
            // reference values that the messages call "real hit" and "preview".
            Rows(new Mod(Stat.CritNoBonus, 1f, false));
            yield return W(.3f);
            float num = gjw(ref scope);
            float num2 = gjx(ref scope);
            // Second set adds +100% increased damage (value 1) limited to TwoHanded. Checks print
            // this as 1 * 100 = 100.
            Rows(new Mod(Stat.CritNoBonus, 1f, false), new Mod(Stat.DamagePct, 1f, false)
            {
                Form = Form.Inc,
                Overs = new Subject[1]
                {
                    Subject.TwoHanded
                }
            });
            yield return W(.3f);
            StatSet stats = Progress.Current.Stats;
            Subjects subjects = Subjects.Weapon(profile, false);
            // Reads DamagePct for the weapon's slotted subjects. A weapon that counts as
            // two-handed should read 1 and any other weapon 0.
            float num4 = stats.Get(Stat.DamagePct, subjects.Slotted());
            float num5 = gjw(ref scope);
            float num6 = gjx(ref scope);
            // AttackTags is looked up by reflection with four arguments. If it is not found, obj,
            // tags and tag end up null, null and false, and the messages print "no tags".
            MethodInfo methodInfo = HarmonyLib.AccessTools.Method(typeof(PassiveTree.UI.ItemTooltip), "AttackTags", null, null);
            object obj = ((methodInfo != null) ? methodInfo.Invoke(null, new object[4]
            {
                scope.w,
                attack,
                false,
                default(Subjects)
            }) : null);
            List<Subject> tags = obj as List<Subject>;
            bool tag = tags != null && tags.Contains(Subject.TwoHanded);
            // Evaluated once, while the two-handed row is active. Only the final composite check
            // uses it.
            bool fighting = Subjects.Fighting(profile).Fits(Subject.TwoHandedMelee);
            // Third set repeats the damage row with no Overs. num7 and num8 are the values the
            // scoped readings must equal when gets is true.
            Rows(new Mod(Stat.CritNoBonus, 1f, false), new Mod(Stat.DamagePct, 1f, false)
            {
                Form = Form.Inc
            });
            yield return W(.3f);
            float num7 = gjw(ref scope);
            float num8 = gjx(ref scope);
            // Fourth set requires both TwoHanded and Melee. num10 is read through an attack
            // HitContext rather than through Subjects.Weapon.
            Rows(new Mod(Stat.CritNoBonus, 1f, false), new Mod(Stat.DamagePct, 1f, false)
            {
                Form = Form.Inc,
                Overs = new Subject[2]
                {
                    Subject.TwoHanded,
                    Subject.Melee
                }
            });
            yield return W(.3f);
            StatSet stats2 = Progress.Current.Stats;
            subjects = HitContext.Of(profile, HitSource.Attack, false, scope.ranged, false, HitTag.None);
            float num10 = stats2.Get(Stat.DamagePct, subjects.Slotted());
            // Label with prefab, kind, combat and groups that prefixes every message below.
            string text = string.Format("{0} ({1}, {2}, groups {3} -> {4})", prefab, profile.Kind, profile.Combat, profile.Groups, WeaponAffixes.StatGroups(profile));
            if (gets)
            {
                // Example: num4 = 1.004 passes (|0.004| < 0.01) and prints "+100%".
                B1027d(Mathf.Abs(num4 - 1f) < 0.01f, string.Format("{0}: stat set reads +{1:0}% two-handed damage (expected 100)", text, num4 * 100f));
                // Matching the unscoped reading is not enough. The scoped reading must also exceed
                // baseline times ArenaFlat, so a damage row that moved neither reading still
                // fails.
                B1027d(num > 0f && gjy(num5, num7) && num5 > num * ArenaFlat, $"{text}: real hit {num:0.##} -> {num5:0.##} with the two-handed row, {num7:0.##} with an unscoped row (expected equal)");
                B1027d(num2 > 0f && gjy(num6, num8) && num6 > num2 * ArenaFlat, $"{text}: preview {num2:0.##} -> {num6:0.##} with the two-handed row, {num8:0.##} with an unscoped row (expected equal)");
                B1027d(tag, text + ": tooltip attack tags name two-handed (" + ((tags == null) ? "no tags" : string.Join<Subject>(AgComma, tags)) + ")");
            }
            else
            {
                // Negative case: the stat must read 0 and both readings must stay at baseline.
                // Unscoped values appear in the messages only as context.
                B1027d(Mathf.Abs(num4) < 0.001f, string.Format("{0}: stat set reads +{1:0}% two-handed damage (expected 0)", text, num4 * 100f));
                B1027d(num > 0f && gjy(num5, num), $"{text}: real hit {num:0.##} -> {num5:0.##} with the two-handed row (expected unchanged; unscoped row {num7:0.##})");
                B1027d(num2 > 0f && gjy(num6, num2), $"{text}: preview {num2:0.##} -> {num6:0.##} with the two-handed row (expected unchanged; unscoped row {num8:0.##})");
                B1027d(!tag, text + ": tooltip attack tags do not name two-handed (" + ((tags == null) ? "no tags" : string.Join<Subject>(AgComma, tags)) + ")");
            }

            // Only ranged weapons and the SledgeIron prefab get the composite two-handed plus
            // melee check. Other melee prefabs skip it.
            if (scope.ranged)
            {
                // A shot must neither fit TwoHandedMelee nor read any damage from the combined
                // row.
                B1027d(!fighting && Mathf.Abs(num10) < 0.001f, string.Format("{0}: two-handed + melee row reads +{1:0}% on the shot, composite chip {2} (expected 0, False)", text, num10 * 100f, fighting));
            }
            else if (prefab == "SledgeIron")
            {
                B1027d(fighting && Mathf.Abs(num10 - 1f) < 0.01f, string.Format("{0}: two-handed + melee row reads +{1:0}% on the swing, composite chip {2} (expected 100, True)", text, num10 * 100f, fighting));
            }

            // Rows are emptied at the end. The two early yield break exits return before reaching
            // this.
            Rows();
        }

        /// <summary>
        /// Runs unrelated probes in sequence and logs each with a tag and its expected outcome
        /// instead of asserting. ErrStart and ErrStop bracket the whole run to report errors logged
        /// meanwhile.
        /// </summary>
        internal static IEnumerator OldThings(Player p)
        {
            ErrStart();
            // 50% conversion row with Overs Slashing, Lightning and Swords. The expected text
            // shows it applying to the sword and leaving the axe untouched.
            Rows(new Mod(Stat.Conversion, 0.5f, false)
            {
                Overs = new Subject[3]
                {
                    Subject.Slashing,
                    Subject.Lightning,
                    Subject.Swords
                }
            });
            yield return new WaitForSecondsRealtime(.3f);
            StatSet stats = Progress.Current.Stats;
            string[] array = new string[2] { "SwordIron", "AxeIron" };
            foreach (string prefab in array)
            {
                ItemDrop.ItemData itemData = GiveRaw(p, prefab);
                if (itemData != null)
                {
                    // Fixed input of 100 slash and 20 blunt keeps the expected numbers readable.
                    // For the sword, half the slash (50) becomes lightning and blunt stays 20.
                    HitData.DamageTypes damage = new HitData.DamageTypes
                    {
                        m_slash = 100f,
                        m_blunt = 20f
                    };
                    Conversion.Hit(ref damage, stats, new Subjects?(HitContext.Building(WeaponAffixes.For(itemData, false, false, null), false, false, false, HitTag.None)));
                    Line("  t1081 " + prefab + ": slash " + damage.m_slash.ToString("0") + ", blunt " + damage.m_blunt.ToString("0") + ", lightning " + damage.m_lightning.ToString("0") + ((prefab == "SwordIron") ? " (expected 50/20/50)" : " (expected 100/20/0)"));
                    // Each test item is removed right after its line is written.
                    p.GetInventory().RemoveItem(itemData);
                }
            }

            Rows();
            // Seed 5 makes the 1000 loot rolls repeat identically across runs.
            System.Random random = new System.Random(5);
            int cur = 0;
            int cur2 = 0;
            int i;
            for (i = 0; i < 1000; i++)
            {
                LootDrops.Context context = new LootDrops.Context
                {
                    Source = "creature",
                    Creature = "Greydwarf",
                    Biome = "BlackForest",
                    Level = 20,
                    Gate = p,
                    Pos = ((Component)p).transform.position
                };
                foreach (LootDrops.Reward item in LootDrops.Roll(context, random))
                {
                    // Gear or unique rewards count as equipment, jewels count in neither total,
                    // and everything else counts as currency.
                    if (item.Gear || item.Unique)
                    {
                        cur2++;
                    }
                    else if (!item.Jewel)
                    {
                        cur++;
                    }
                }
            }

            Line("  t1080 1000 creature drops: currency " + cur + ", equipment " + cur2 + " (equipment at the 25% base, currency at half of it - t1112)");
            // 50 flat thorns. The wolf spawns 2 units in front of the player, the boar 2 units
            // behind.
            Rows(new Mod(Stat.Thorns, 50f, false)
            {
                Form = Form.Flat
            });
            yield return new WaitForSecondsRealtime(.3f);
            Character wolf = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Wolf"), ((Component)p).transform.position + ((Component)p).transform.forward * 2f, Quaternion.identity).GetComponent<Character>();
            Character pig = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), ((Component)p).transform.position - ((Component)p).transform.forward * 2f, Quaternion.identity).GetComponent<Character>();
            yield return new WaitForSecondsRealtime(1f);
            ((Component)wolf).GetComponent<Tameable>()?.Tame();
            yield return new WaitForSecondsRealtime(.5f);
            float num = wolf.GetHealth();
            float num2 = pig.GetHealth();
            Character[] array2 = new Character[2] { wolf, pig };
            foreach (Character attacker in array2)
            {
                // Each creature in turn is set as the attacker of a 5-blunt hit on the player. The
                // expectation is that thorns hurt only the untamed boar.
                HitData hit = new HitData();
                hit.m_damage.m_blunt = 5f;
                hit.m_point = ((Character)p).GetCenterPoint();
                hit.SetAttacker(attacker);
                ((Character)p).Damage(hit);
                yield return new WaitForSecondsRealtime(.3f);
            }

            yield return new WaitForSecondsRealtime(.5f);
            // pig is null-checked through Unity's overloaded ==, so a destroyed boar prints
            // "dead".
            Line("  t1076 thorns: tamed wolf " + num.ToString("0") + " -> " + wolf.GetHealth().ToString("0") + " (expected unchanged), boar " + num2.ToString("0") + " -> " + ((pig != null) ? pig.GetHealth().ToString("0") : "dead") + " (expected hurt)");
            Gone(new List<Character> { wolf, pig });
            Rows();
            // Saves the chosen path and both customData keys. It then removes "pt.path" and marks
            // the path adopted, which produces an adopted player with no path.
            TreePaths.Def prior = TreePaths.Chosen;
            string priorAdopted;
            bool hadAdopted = p.m_customData.TryGetValue("pt.path.adopted", out priorAdopted);
            string priorFree;
            bool hadFree = p.m_customData.TryGetValue("pt.path.free", out priorFree);
            p.m_customData.Remove("pt.path");
            p.m_customData["pt.path.adopted"] = "1";
            p.m_customData.Remove("pt.path.free");
            // First gate not yet allocated. If every gate is allocated, pr is null and cur3 is
            // false.
            string pr = Tree.Gates.FirstOrDefault((string g) => !Progress.Current.Allocated.Contains(g));
            bool cur3 = pr != null && Progress.Current.CanAllocate(pr);
            Line("  t1075 no path: can allocate a start " + cur3.ToString() + " (expected False)");
            // Restores the earlier path through TreePaths.Choose only when one was chosen.
            if (prior != null)
            {
                TreePaths.Choose(prior);
            }

            if (hadAdopted)
            {
                p.m_customData["pt.path.adopted"] = priorAdopted;
            }
            else
            {
                p.m_customData.Remove("pt.path.adopted");
            }

            // The free key was removed above, so it only needs writing back when it existed
            // before.
            if (hadFree)
            {
                p.m_customData["pt.path.free"] = priorFree;
            }

            // Opens the tree window, then the inventory, then puts a jewel on the cursor.
            // JewelFocus and Searching are logged while it is held and again after the cursor is
            // cleared.
            PassiveTree.UI.TreeWindow win = PassiveTree.UI.TreeWindow.Instance;
            win.Open();
            yield return new WaitForSecondsRealtime(1.5f);
            InventoryGui gui = InventoryGui.instance;
            gui.Show(null, 1);
            yield return new WaitForSecondsRealtime(.5f);
            ItemDrop.ItemData jewel = GiveRaw(p, "PT_Jewel_EmberHeart");
            if (jewel != null)
            {
                gui.SetupDragItem(jewel, p.GetInventory(), 1);
                yield return new WaitForSecondsRealtime(.5f);
            }

            Line("  t1073 jewel on cursor: focus " + win.JewelFocus.ToString() + ", searching " + win.Searching.ToString());
            yield return Shot("jewel-focus", .3f);
            gui.SetupDragItem(null, null, 1);
            yield return new WaitForSecondsRealtime(.4f);
            bool cur4 = win.JewelFocus;
            Line("  t1073 after dropping it: focus " + cur4.ToString());
            if (jewel != null)
            {
                p.GetInventory().RemoveItem(jewel);
            }

            gui.Hide();
            win.Close();

            // The table is placed ArenaFlat units in front of the player, then given a second to
            // initialise.
            GameObject table = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("PT_RuneCarverTable"), ((Component)p).transform.position + ((Component)p).transform.forward * ArenaFlat, Quaternion.identity);
            yield return new WaitForSecondsRealtime(1f);
            List<ItemDrop.ItemData> list = new List<ItemDrop.ItemData>();
            // One iron sword per rarity. The disenchant list should keep Magic and Rare but not
            // Common.
            ItemRarity[] array3 = new ItemRarity[3]
            {
                ItemRarity.Common,
                ItemRarity.Magic,
                ItemRarity.Rare
            };
            foreach (ItemRarity rarity in array3)
            {
                ItemDrop.ItemData itemData = GiveRaw(p, "SwordIron");
                if (itemData != null)
                {
                    Rarity.Set(itemData, rarity);
                    list.Add(itemData);
                }
            }

            CraftingStation val = table.GetComponentInChildren<CraftingStation>();
            if ((UnityEngine.Object)val != (UnityEngine.Object)null)
            {
                // SetCraftingStation is invoked through Traverse so the player stands at the
                // table's station before the GUI opens.
                Traverse.Create(p).Method("SetCraftingStation", val).GetValue();
                gui.Show(null, 1);
                yield return new WaitForSecondsRealtime(1f);
            }

            // Reads the static tab field of CraftSalvage. A null result is logged as "null" and
            // skips the click.
            Button tab = Traverse.Create(typeof(CraftSalvage)).Field("tab").GetValue<Button>();
            CraftingStation current = p.GetCurrentCraftingStation();
            Line("  t1071 station: found " + ((val != null) ? val.m_name + " craftTab " + val.m_hasCraftTab.ToString() : AgNone) + ", current " + ((current != null) ? current.m_name : AgNone) + ", stations on table " + table.GetComponentsInChildren<CraftingStation>(true).Length + ", tab " + ((tab != null) ? "exists, active " + tab.gameObject.activeSelf.ToString() + ", in hierarchy " + tab.gameObject.activeInHierarchy.ToString() : "null") + ", gui visible " + InventoryGui.IsVisible().ToString());
            // The tab is clicked only if it is active in the hierarchy.
            if (tab != null && tab.gameObject.activeInHierarchy)
            {
                tab.onClick.Invoke();
                yield return new WaitForSecondsRealtime(.8f);
            }

            // Each available recipe is listed as name/rarity, and entries without ItemData show as
            // "?".
            List<string> recipes = gui.m_availableRecipes.Select(delegate (InventoryGui.RecipeDataPair e)
            {
                if (e.ItemData == null)
                {
                    return "?";
                }

                return e.ItemData.m_shared.m_name + "/" + Rarity.Of(e.ItemData).ToString();
            }).ToList();
            bool tabShown = tab != null && tab.gameObject.activeInHierarchy;
            Line("  t1071 runecarver table " + (val != null).ToString() + ", tab shown " + tabShown.ToString() + ", disenchant list " + recipes.Count + ": " + string.Join(AgComma, recipes) + " (expected the Magic and Rare swords, not the Common one)");
            yield return Shot("disenchant-list", .3f);
            gui.Hide();
            foreach (ItemDrop.ItemData item2 in list)
            {
                p.GetInventory().RemoveItem(item2);
            }

            // The table is destroyed through ZNetScene rather than Object.Destroy.
            ZNetScene.instance.Destroy(table);
            // Flat WeaponThrow row scoped to Knives, read back below through
            // Subjects.Of(Subject.Knives).
            Rows(new Mod(Stat.WeaponThrow, 1f, false)
            {
                Form = Form.Flat,
                Overs = new Subject[1]
                {
                    Subject.Knives
                }
            });
            yield return new WaitForSecondsRealtime(.3f);
            ItemDrop.ItemData knife = GiveRaw(p, "KnifeFlint");
            if (knife != null)
            {
                p.EquipItem(knife, true);
                yield return new WaitForSecondsRealtime(.4f);
                WeaponProfile profile = WeaponAffixes.For(knife, false, false, null);
                // Invokes ThrownWeapons.Throws by reflection with the knife, and logs the result.
                bool throws = (bool)HarmonyLib.AccessTools.Method(typeof(ThrownWeapons), "Throws", null, null).Invoke(null, new object[1] { knife });
                // Knife count taken before the attack and compared with the count two seconds
                // later.
                int bag = p.GetInventory().CountItems(knife.m_shared.m_name, -1, true);
                ((Character)p).AddStamina(999f);
                // Stamina is topped up first so the attack is not refused for lack of it.
                bool started = ((Character)p).StartAttack(null, true);
                yield return new WaitForSecondsRealtime(.25f);
                Attack attack = p.m_currentAttack;
                Line("  t1084 knife: kind " + profile.Kind + ", groups " + profile.Groups + ", row " + Progress.Current.Stats.Get(Stat.WeaponThrow, Subjects.Of(Subject.Knives).Slotted()) + ", throws " + throws + ", started " + started + ", attack " + ((attack != null) ? attack.m_attackType.ToString() + "/" + attack.m_attackAnimation : AgNone));
                yield return new WaitForSecondsRealtime(2f);
                Line("  t1084 knives in bag " + bag + " -> " + p.GetInventory().CountItems(knife.m_shared.m_name, -1, true) + ", equipped " + knife.m_equipped);
                // Matching knives are copied to a list first, so the inventory is not changed
                // while it is enumerated.
                foreach (ItemDrop.ItemData remove in (from d in p.GetInventory().GetAllItems()
                                                      where d.m_shared.m_name == knife.m_shared.m_name
                                                      select d).ToList())
                {
                    p.GetInventory().RemoveItem(remove);
                }
            }

            Rows();
            // For three chest pieces at quality 1, logs the original armour next to the armour,
            // evasion and rune shield from EquipmentDefences.
            string[] prefabs = new string[3] { "ArmorLeatherChest", "ArmorMageChest", "ArmorIronChest" };
            foreach (string prefab2 in prefabs)
            {
                ItemDrop.ItemData itemData2 = GiveRaw(p, prefab2);
                if (itemData2 != null)
                {
                    DefenceValues defences = EquipmentDefences.Of(itemData2, 1, -1f);
                    Line("  t1083 " + prefab2 + " (" + EquipmentDefences.Kind(itemData2) + "): original armour " + EquipmentDefences.OriginalArmour(itemData2, 1, -1f).ToString("0.#") + " -> armour " + defences.Armour.ToString("0.#") + ", evasion " + defences.Evasion.ToString("0.#") + ", rune shield " + defences.RuneShield.ToString("0.#"));
                    p.GetInventory().RemoveItem(itemData2);
                }
            }

            // Reports what ErrStop returns for the whole run.
            Line("  errors in log during the step: " + ErrStop());
        }
    }
}
