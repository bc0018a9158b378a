/*
 * Three admin coroutines each run a scripted scenario on the player, check the outcome and log a
 * problem count followed by the error tally. Each opens with ErrStart, adds to a local bad counter
 * through Check, and closes with the summary Line and ErrStop. They wait in game time with W, and
 * capture screenshots with Shot where the layout matters. Each step sets its own test conditions
 * and puts them back afterwards, so the next step starts from the same state.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        static IEnumerator AdminLantern1024Step(Player p)
        {
            // ErrStart here pairs with ErrStop at the end, so the error tally covers only this
            // step.
            ErrStart();
            var bad = 0; SelfTest.Clear(p); Rows();
            yield return W(0.2f);

            var lantern = GiveRaw(p, "Lantern");
            var sword = GiveRaw(p, "SwordBronze");
            var belt = GiveRaw(p, "BeltStrength");
            // Before any mastery row exists, the cell must report disabled and refuse the lantern;
            // both halves must hold for this to pass.
            Check(!Gear.State.Enabled(p, Gear.Slot.BeltLantern)
                && !Gear.State.Assign(p, Gear.Slot.BeltLantern, lantern),
                "t1724 lantern cell requires mastery", ref bad);
            // Adding a BeltLantern modifier is what opens the cell; the short wait lets that take
            // effect before the next check reads it.
            Rows(new Mod(Stat.BeltLantern, 1));
            yield return W(0.2f);
            Check(Gear.State.Enabled(p, Gear.Slot.BeltLantern)
                && Gear.State.Accepts(Gear.Slot.BeltLantern, lantern)
                && !Gear.State.Accepts(Gear.Slot.BeltLantern, sword),
                "t1724 mastery opens lantern-only cell", ref bad);

            // The sword and normal belt are equipped first, so assigning the lantern then shows it
            // does not push out other equipment.
            p.EquipItem(sword, triggerEquipEffects: false);
            p.EquipItem(belt, triggerEquipEffects: false);
            Check(Gear.State.Assign(p, Gear.Slot.BeltLantern, lantern),
                "t1724 assigning lantern to its own cell succeeds with sword in hand", ref bad);
            yield return W(2f);
            // Three views must agree on the same item: BeltSlot, the player's equipped state, and
            // the saved cell in the equipment rows.
            Check(BeltSlot.Get(p) == lantern && p.IsItemEquiped(lantern)
                && Gear.EquipRows.At(p, Gear.Slot.BeltLantern) == lantern,
                "t1724 lantern is worn in its actual saved inventory cell", ref bad);
            Check(p.m_rightItem == sword && p.m_utilityItem == belt,
                "t1724 sword and normal belt remain equipped", ref bad);
            // The first half is integer division, so an inventory width of 8 gives 7 and passes,
            // while a width of 7 gives 8 and fails.
            Check(60 / p.GetInventory().m_width < 8 && Selnotix.Api.Equipment.ItemIn(p, "belt.lantern") == lantern,
                "t1724 appended slot fits existing reserved rows and is available through API", ref bad);

            // The two layout flags are saved here and written back near the end, because the
            // screenshots force both modes.
            bool savedCompact = Gear.Module.Compact, savedUtility = Gear.Module.UtilityRowOpen;
            var inv = InventoryGui.instance;
            Gear.Module.UtilityRowOpen = true; Gear.Module.Compact = false;
            inv.Show(null);
            yield return Shot("t1724-lantern-full");
            Gear.Module.Compact = true;
            yield return Shot("t1724-lantern-compact");

            // Calling Rows with no modifiers removes the mastery; the following check expects the
            // cell disabled while Shown still returns the lantern.
            Rows();
            yield return W(1.3f);
            Check(!Gear.State.Enabled(p, Gear.Slot.BeltLantern)
                && BeltSlot.Get(p) == null && !p.IsItemEquiped(lantern)
                && Gear.State.Shown(p, Gear.Slot.BeltLantern) == lantern,
                "t1724 removing mastery stops light and keeps the item reachable", ref bad);
            yield return Shot("t1724-lantern-locked", ArenaBumpsMax);
            // Clearing the cell after it has been locked must send the lantern to the backpack;
            // the check looks for it in the inventory and not in the equipment rows.
            Gear.State.Clear(p, Gear.Slot.BeltLantern);
            yield return W(ArenaBumpsMax);
            Check(p.GetInventory().ContainsItem(lantern)
                && !Gear.EquipRows.InRows(p.GetInventory(), lantern),
                "t1724 locked lantern can be returned to backpack without loss", ref bad);
            // Hiding the GUI and restoring the flags comes before the final Clear and Rows, so
            // later steps see the user's layout.
            inv.Hide(); Gear.Module.Compact = savedCompact; Gear.Module.UtilityRowOpen = savedUtility;
            SelfTest.Clear(p); Rows();
            Line("  adminlantern1024: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        // Real equipped-staff linking harness. A companion target prevents any
        // world damage, while attacking through the actual player animation
        // exercises staff equip, mastery attachment and the primary-attack lifecycle.
        static IEnumerator AdminLinks1024Step(Player p)
        {
            ErrStart(); var bad = 0;
            SelfTest.Clear(p);
            // The link mastery is paired with a flat 200 max eitr; RecomputeFood and the large
            // AddEitr then fill the pool before casting.
            Rows(new Mod(Stat.MasteryLink2, 1), new Mod(Stat.MaxEitrFlat, 200) { Form = Form.Flat });
            Effects.RecomputeFood(p);
            p.AddEitr(9999f);
            // A Wolf is spawned ArenaFlat units ahead, and it becomes a companion only after half
            // a second has passed.
            Character target = UnityEngine.Object.Instantiate(
                ZNetScene.instance.GetPrefab("Wolf"),
                p.transform.position + p.transform.forward * ArenaFlat,
                Quaternion.identity).GetComponent<Character>();
            yield return W(0.5f);
            Companions.MakeCompanion(target, "Link test");
            // Its AI is switched off so the target stays where it is while the player aims.
            target.GetComponent<BaseAI>().enabled = false;
            Harmony hmLink = new Harmony("pov.selftest.linkinput1024");
            try
            {
                yield return Wield(p, GiveRaw(p, "pov_staff_link_wood"), patience: 4f);
                yield return W(0.5f);
                RcLook(p, (target.GetCenterPoint() - p.m_eye.position).normalized);
                yield return W(ArenaBumpsMax);

                // The prefix on ZInput.GetButton(string) is applied only after aiming, and
                // testLinkHeld is set true just before StartAttack.
                hmLink.Patch(AccessTools.Method(typeof(ZInput), nameof(ZInput.GetButton), new[] { typeof(string) }),
                    prefix: new HarmonyMethod(typeof(SelfTest), nameof(LinkInput1024)));
                // The starting health is the baseline for proving the link does not hurt the ally,
                // within a 0.01 tolerance.
                float hp0 = target.GetHealth();
                testLinkHeld = true;
                p.StartAttack(null, false);
                yield return W(2f);
                Check(LinkStaves.Channeling && LinkStaves.Held == target && AllyLinks.Count == 1,
                    "t919 held primary attack creates one companion link", ref bad);
                // The look direction turns 20 degrees around the world up axis away from the
                // target, and the link must stay on that same target.
                RcLook(p, Quaternion.AngleAxis(20f, Vector3.up)
                    * (target.GetCenterPoint() - p.m_eye.position).normalized);
                yield return W(1f);
                Check(LinkStaves.Channeling && LinkStaves.Held == target && target.GetHealth() >= hp0 - .01f,
                    $"t919 looking away bends channel={LinkStaves.Channeling}, held={LinkStaves.Held == target}, hp={target.GetHealth():0.##}/{hp0:0.##}", ref bad);
                yield return Shot("t919-curved-link", ArenaBumpsMax);
                // Spending the current eitr plus 100 drives the pool to zero whatever it held
                // before.
                p.UseEitr(p.GetEitr() + 100f);
                yield return W(.15f);
                Check(!LinkStaves.Channeling, "t919 zero eitr ends the channel", ref bad);
                p.AddEitr(9999f);
                yield return W(ArenaBumpsMax);
                // testLinkHeld is still true here, so this shows a refill alone does not bring
                // back an ended channel.
                Check(!LinkStaves.Channeling, "t919 restoring eitr while attack stays held does not restart the channel", ref bad);

                // Clearing the flag comes before the wait, so the last check reads the state after
                // release.
                testLinkHeld = false;
                yield return W(.8f);
                Check(LinkStaves.Held == null, "t919 release clears held target", ref bad);
                Line("  t919 verified local companion channel; receiving-client player transfers require a second client");
            }
            finally
            {
                // The finally block also runs if the coroutine is stopped early, so the patch, the
                // attack and the spawned wolf are always cleaned up.
                testLinkHeld = false; hmLink.UnpatchSelf();
                if (p.m_currentAttack != null) p.m_currentAttack.Stop();
                if (target != null) ZNetScene.instance.Destroy(target.gameObject);
                SelfTest.Clear(p); Rows();
            }
            Line("  adminlinks1024: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        // The chest pool must be independent of prepared resources. A character
        // who has merely seen Wood/Stone should be able to open known gear recipes
        // even though none of those recipes can be crafted.
        static IEnumerator AdminLootPool1024Step(Player p)
        {
            ErrStart(); var bad = 0;
            // The known-material set is copied up front so that the finally block can put it back
            // exactly.
            var knownSnapshot = new HashSet<string>(p.m_knownMaterial);
            var gateEntry = Loot.LootSystem.GateEntry(Loot.LootSystem.Group.Equipment);
            var oldGateEntry = gateEntry.Value;
            try
            {
                // The Equipment gate entry is set to 0 for the run and its old value restored in
                // the finally block.
                gateEntry.Value = 0;
                p.m_knownMaterial.Clear();
                // The material batches build on each other: the set is cleared only once, so the
                // second pass holds all eleven names when every prefab is found.
                foreach (var materials in new[]
                {
                    new[] { "Wood", "Stone", "Resin" },
                    new[] { "Flint", "LeatherScraps", "DeerHide", "BoneFragments", "Feathers", "Upgrader0Weapon", "Upgrader0Armor", "Upgrader1Weapon" },
                })
                {
                    foreach (var material in materials)
                    {
                        var prefab = ObjectDB.instance.GetItemPrefab(material);
                        // The shared m_name is what gets added, not the prefab name, and missing
                        // prefabs are skipped.
                        if (prefab != null) p.m_knownMaterial.Add(prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
                    }
                    var poorPool = Loot.LootDrops.GearCandidates(p);
                    var magicWeapons = poorPool.Count(go =>
                    {
                        var type = go.GetComponent<ItemDrop>().m_itemData.m_shared.m_skillType;
                        return type == Skills.SkillType.ElementalMagic || type == Skills.SkillType.BloodMagic;
                    });
                    Line($"  t1749 known materials={p.m_knownMaterial.Count}, gear pool={poorPool.Count}, magic weapons={magicWeapons}: " +
                        string.Join(AgComma, poorPool.Select(go => go.name)));
                    // Only the larger second batch runs the diagnostic probes and the early-gear
                    // checks.
                    if (materials.Length > 3)
                    {
                        foreach (var id in new[] { "Club", "ClubWood", "AxeFlint", "SpearFlint", "ArmorLeatherChest", "Bow" })
                        {
                            var go = ObjectDB.instance.GetItemPrefab(id);
                            // The item data is cloned and pointed back at its prefab, so
                            // Rarity.CanHave gets an item tied to a real drop prefab.
                            var item = go != null ? go.GetComponent<ItemDrop>().m_itemData.Clone() : null;
                            if (item != null) item.m_dropPrefab = go;
                            var recipes = ObjectDB.instance.m_recipes.Where(r => r != null && r.m_item != null
                                && r.m_item.gameObject.name == id).ToList();
                            // The missing list shows recipe resources that LearnableMaterial
                            // rejects, with duplicates across recipes removed.
                            Line($"  t1749 probe {id}: exists={go != null}, rarity={Rarity.CanHave(item)}, stack={item?.m_shared?.m_maxStackSize}, fullRecipe={Loot.LootDrops.FullRecipe(p, id)}, recipes={recipes.Count}, enabled={recipes.Count(r => r.m_enabled)}; missing=" +
                                string.Join(",", recipes.SelectMany(r => r.m_resources).Where(q => !LearnableMaterial(q.m_resItem.gameObject.name)).Select(q => q.m_resItem.gameObject.name).Distinct()));
                        }
                        // Setting the static gearAll field to null through reflection is followed
                        // right away by a new GearCandidates call, and both pools are logged.
                        HarmonyLib.AccessTools.Field(typeof(Loot.LootDrops), "gearAll").SetValue(null, null);
                        var freshPool = Loot.LootDrops.GearCandidates(p);
                        Line("  t1749 after fresh cache: " + string.Join(AgComma, freshPool.Select(go => go.name)));
                    }
                    // These presence checks read poorPool, the pool built before the gearAll field
                    // was reset.
                    if (materials.Length > 3)
                        foreach (var id in new[] { "Club", "AxeFlint", "SpearFlint", "ArmorLeatherChest", "Bow" })
                            Check(poorPool.Any(go => go.name == id), "t1749 meadows pool includes " + id, ref bad);
                    // This exclusion is checked on both passes, with the small and the large
                    // material sets.
                    Check(!poorPool.Any(go => go.name == "THSwordKrom" || go.name == "SwordMistwalker"),
                        "t1728 undiscovered Mistlands recipes excluded from the actual equipment pool", ref bad);
                }
            }
            finally
            {
                // Clear followed by UnionWith restores the original set in place, rather than
                // assigning a new one.
                p.m_knownMaterial.Clear();
                p.m_knownMaterial.UnionWith(knownSnapshot);
                gateEntry.Value = oldGateEntry;
            }
            yield return W(.1f);
            Line("  adminlootpool1024: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
