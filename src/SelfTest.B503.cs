/*
 * Runs two in-game self-test coroutines that drive the player and the world, then write pass/fail
 * or diagnostic lines. B1027dWeapon gives and wields one weapon, swaps sets of stat rows in three
 * stages, and compares real hits, damage previews, the stat set and tooltip tags across the
 * stages. B503Step works through several unrelated checks one after another: damage conversion,
 * creature loot odds, thorns, start-node allocation, jewel focus, the disenchant list, knife
 * throws and body-armour defences. Each check gives or spawns what it needs and removes it again
 * before the next begins. The whole step sits between ErrStart and ErrStop, so the last line
 * reports how many log errors it raised.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Wields the weapon and checks whether a two-handed damage row reaches its real hits,
        // its damage preview and its tooltip attack tags, as gets expects.
        private static IEnumerator B1027dWeapon(Player p, string prefab, bool gets)
        {
            // The probe is passed by ref to RealHit and PreviewHit, so changes those helpers make
            // to it stay visible here.
            var probe = new SwingProbe { p = p };
            Clear(p);
            Rows();
            yield return W(ArenaBumpsMax);
            // A missing prefab and a failed give are reported as separate failures, and the
            // coroutine stops at once.
            if (ObjectDB.instance.GetItemPrefab(prefab) == null) { B1027d(false, "no prefab " + prefab); yield break; }
            probe.w = Give(p, prefab);
            if (probe.w == null) { B1027d(false, "could not give " + prefab); yield break; }
            yield return Wield(p, probe.w, 4f);
            // Wielding can leave an attack running; stopping and clearing it means no attack is in
            // progress before the hit readings.
            if (p.m_currentAttack != null) { p.m_currentAttack.Stop(); p.m_currentAttack = null; }
            var attack = probe.w.m_shared.m_attack;
            // The ranged flag chosen here feeds both WeaponAffixes.For and the HitContext read
            // later, so bows and swings are scoped the same way.
            probe.ranged = ProjectileMods.IsProjectileAttack(attack);
            var p0 = WeaponAffixes.For(probe.w, probe.ranged, false, p);

            // The CritNoBonus row is kept in every set, so between readings only the damage row
            // changes. This first set has no damage row and gives the baseline hit and preview.
            Rows(new Mod(Stat.CritNoBonus, 1f));
            yield return W(ArenaBumpsMax);
            var make0 = RealHit(ref probe);
            var con0 = PreviewHit(ref probe);

            Rows(new Mod(Stat.CritNoBonus, 1f),
                new Mod(Stat.DamagePct, 1f) { Form = Form.Inc, Overs = new[] { Subject.TwoHanded } });
            yield return W(ArenaBumpsMax);

            var set = Progress.Current.Stats;
            // Reads the damage row straight from the stat set for this weapon's subjects. With the
            // two-handed row at 1, a two-handed weapon should read 1.0 (+100%) and any other
            // weapon 0.
            var g = set.Get(Stat.DamagePct, Subjects.Weapon(p0).Slotted());
            var make1 = RealHit(ref probe);
            var con1 = PreviewHit(ref probe);
            // AttackTags is reached by reflection. If the method is not found, the
            // null-conditional call leaves tags null, which is logged as "no tags" and counts as
            // not named.
            var tags = AccessTools.Method(typeof(PassiveTree.UI.ItemTooltip), "AttackTags")
                ?.Invoke(null, new object[] { probe.w, attack, false, default(Subjects) }) as List<Subject>;
            var named = tags != null && tags.Contains(Subject.TwoHanded);
            // Checks whether this weapon's fighting subjects fit the composite two-handed melee
            // subject; the result is only checked in the ranged and SledgeIron cases below.
            var only = Subjects.Fighting(p0).Fits(Subject.TwoHandedMelee);

            // Same damage row with no subject scope. The expectations assume each Rows call
            // replaces the previous set, so this reading is the reference the scoped row must
            // match.
            Rows(new Mod(Stat.CritNoBonus, 1f),
                new Mod(Stat.DamagePct, 1f) { Form = Form.Inc });
            yield return W(ArenaBumpsMax);
            var make2 = RealHit(ref probe);
            var con2 = PreviewHit(ref probe);
            Rows(new Mod(Stat.CritNoBonus, 1f),
                new Mod(Stat.DamagePct, 1f) { Form = Form.Inc, Overs = new[] { Subject.TwoHanded, Subject.Melee } });
            yield return W(ArenaBumpsMax);
            // Reads a row scoped to both two-handed and melee through a full attack HitContext
            // rather than the weapon subjects, so the attack's ranged flag takes part.
            var c = Progress.Current.Stats.Get(Stat.DamagePct, HitContext.Of(p0, HitSource.Attack, false, probe.ranged, false, HitTag.None).Slotted());
            var swing = prefab + " (" + p0.Kind + ", " + p0.Combat + ", groups "
                + p0.Groups + " -> " + WeaponAffixes.StatGroups(p0) + ")";
            if (gets)
            {
                // Tolerance of 0.01 around 1.0, so for example 0.995 passes and 0.98 fails.
                B1027d(Mathf.Abs(g - 1f) < 0.01f,
                    swing + ": stat set reads +" + (g * 100f).ToString("0") + "% two-handed damage (expected 100)");
                // The scoped row must act exactly like the unscoped one and raise the hit past the
                // baseline scaled by ArenaFlat. With +100% increased, a 50 baseline would read
                // about 100 under both rows.
                B1027d(make0 > 0f && Near(make1, make2) && make1 > make0 * ArenaFlat,
                    swing + ": real hit " + make0.ToString("0.##") + " -> " + make1.ToString("0.##")
                    + " with the two-handed row, " + make2.ToString("0.##") + " with an unscoped row"
                    + " (expected equal)");
                B1027d(con0 > 0f && Near(con1, con2) && con1 > con0 * ArenaFlat,
                    swing + ": preview " + con0.ToString("0.##") + " -> " + con1.ToString("0.##")
                    + " with the two-handed row, " + con2.ToString("0.##") + " with an unscoped row"
                    + " (expected equal)");
                B1027d(named, swing + ": tooltip attack tags name two-handed ("
                    + (tags == null ? "no tags" : string.Join(AgComma, tags)) + ")");
            }
            else
            {
                // A weapon that should not get the row must read zero to within 0.001.
                B1027d(Mathf.Abs(g) < 0.001f,
                    swing + ": stat set reads +" + (g * 100f).ToString("0") + "% two-handed damage (expected 0)");
                // Here only "unchanged" is tested; the unscoped value make2 is printed for
                // contrast and is not checked.
                B1027d(make0 > 0f && Near(make1, make0),
                    swing + ": real hit " + make0.ToString("0.##") + " -> " + make1.ToString("0.##")
                    + " with the two-handed row (expected unchanged; unscoped row " + make2.ToString("0.##") + ")");
                B1027d(con0 > 0f && Near(con1, con0),
                    swing + ": preview " + con0.ToString("0.##") + " -> " + con1.ToString("0.##")
                    + " with the two-handed row (expected unchanged; unscoped row " + con2.ToString("0.##") + ")");
                B1027d(!named, swing + ": tooltip attack tags do not name two-handed ("
                    + (tags == null ? "no tags" : string.Join(AgComma, tags)) + ")");
            }
            // A ranged attack must neither fit the composite subject nor pick up the two-handed
            // melee row. Among melee weapons only SledgeIron is checked, and it must read exactly
            // +100%. Any other melee prefab gets no check here.
            if (probe.ranged)
                B1027d(!only && Mathf.Abs(c) < 0.001f, swing
                    + ": two-handed + melee row reads +" + (c * 100f).ToString("0")
                    + "% on the shot, composite chip " + only + " (expected 0, False)");
            else if (prefab == "SledgeIron")
                B1027d(only && Mathf.Abs(c - 1f) < 0.01f, swing
                    + ": two-handed + melee row reads +" + (c * 100f).ToString("0")
                    + "% on the swing, composite chip " + only + " (expected 100, True)");
            Rows();
        }

        private static IEnumerator B503Step(Player p)
        {
            ErrStart();
            // t1081: conversion maths on a sword and an axe, from slashing 100 and blunt 20.
            Rows(new Mod(Stat.Conversion, 0.5f) { Overs = new[] { Subject.Slashing, Subject.Lightning, Subject.Swords } });
            yield return new WaitForSecondsRealtime(ArenaBumpsMax);
            var stat = Progress.Current.Stats;
            foreach (var item in new[] { "SwordIron", "AxeIron" })
            {
                var w = GiveRaw(p, item);
                if (w != null)
                {
                    // Each weapon starts from a fresh DamageTypes value, because Conversion.Hit
                    // changes it through ref.
                    var d = new HitData.DamageTypes { m_slash = 100f, m_blunt = 20f };
                    Conversion.Hit(ref d, stat, HitContext.Building(
                        WeaponAffixes.For(w, false, false, null)));
                    Line("  t1081 " + item + ": slash " + d.m_slash.ToString("0") + ", blunt "
                        + d.m_blunt.ToString("0") + ", lightning " + d.m_lightning.ToString("0")
                        + (item == "SwordIron" ? " (expected 50/20/50)" : " (expected 100/20/0)"));
                    p.GetInventory().RemoveItem(w);
                }
            }
            Rows();

            // A fixed seed of 5 gives Roll the same random sequence on every run, so the counts
            // can be compared between runs.
            var croll = new System.Random(5);
            int kept = 0, gear = 0;
            for (int i = 0; i < 1000; i++)
            {
                var ctx = new Loot.LootDrops.Context { Source = "creature", Creature = "Greydwarf", Biome = "BlackForest", Level = 20, Gate = p, Pos = p.transform.position };
                foreach (var r in Loot.LootDrops.Roll(ctx, croll))
                {
                    // Gear and uniques count as equipment first. Jewels are counted in neither
                    // total, and everything else counts as currency.
                    if (r.Gear || r.Unique) gear++;
                    else if (!r.Jewel) kept++;
                }
            }
            // If equipment came out in a quarter of the 1000 rolls, the message expects about 250
            // equipment and about 125 currency.
            Line("  t1080 1000 creature drops: currency " + kept + ", equipment " + gear
                + " (equipment at the 25% base, currency at half of it - t1112)");

            // t1076 thorns: a tamed wolf and a wild boar each hit the player; only the boar
            // should be hurt.
            Rows(new Mod(Stat.Thorns, 50f) { Form = Form.Flat });
            yield return new WaitForSecondsRealtime(ArenaBumpsMax);
            // The wolf is spawned in front of the player and the boar behind, two units away each.
            var wolf = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Wolf"), p.transform.position + p.transform.forward * 2f, Quaternion.identity).GetComponent<Character>();
            var boar = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), p.transform.position - p.transform.forward * 2f, Quaternion.identity).GetComponent<Character>();
            // The one-second wait gives the spawned creatures time to start before taming. Health
            // is read only after taming, so both values are before any hit.
            yield return new WaitForSecondsRealtime(1f);
            wolf.GetComponent<Tameable>()?.Tame();
            yield return new WaitForSecondsRealtime(0.5f);
            var wHp = wolf.GetHealth(); var bHp = boar.GetHealth();
            foreach (var a in new[] { wolf, boar })
            {
                // Each creature is set as the attacker of a 5-blunt hit on the player, which is
                // what lets thorns reflect onto it.
                var h = new HitData { m_damage = { m_blunt = 5f }, m_point = p.GetCenterPoint() };
                h.SetAttacker(a);
                p.Damage(h);
                yield return new WaitForSecondsRealtime(ArenaBumpsMax);
            }
            yield return new WaitForSecondsRealtime(0.5f);
            // The boar may die from thorns. The null check works because Unity's == null is true
            // for a destroyed object.
            Line("  t1076 thorns: tamed wolf " + wHp.ToString("0") + " -> " + wolf.GetHealth().ToString("0")
                + " (expected unchanged), boar " + bHp.ToString("0") + " -> "
                + (boar != null ? boar.GetHealth().ToString("0") : "dead") + " (expected hurt)");
            Gone(new List<Character> { wolf, boar });
            Rows();

            // t1075: with no chosen path no start node can be allocated. Clear the chosen path
            // for the check, then put it back.
            var had = TreePaths.Chosen;
            var saved = new[] { "pt.path", "pt.path.adopted", "pt.path.free" }.ToDictionary(k => k, k => p.m_customData.TryGetValue(k, out var v) ? v : null);
            p.m_customData.Remove("pt.path");
            p.m_customData["pt.path.adopted"] = "1";
            p.m_customData.Remove("pt.path.free");
            // If every gate is already allocated, free is null and the line prints False whatever
            // CanAllocate would return.
            var free = Tree.Gates.FirstOrDefault(g => !Progress.Current.Allocated.Contains(g));
            Line("  t1075 no path: can allocate a start " + (free != null && Progress.Current.CanAllocate(free)) + " (expected False)");
            if (had != null) TreePaths.Choose(had);
            foreach (var kv in saved)
            {
                if (kv.Value != null) p.m_customData[kv.Key] = kv.Value;
                else p.m_customData.Remove(kv.Key);
            }

            // t1073: a jewel held on the cursor sets the tree window's jewel focus.
            var win = PassiveTree.UI.TreeWindow.Instance;
            win.Open();
            yield return new WaitForSecondsRealtime(1.5f);
            var inv = InventoryGui.instance;
            inv.Show(null, 1);
            yield return new WaitForSecondsRealtime(0.5f);
            var rc = GiveRaw(p, "PT_Jewel_EmberHeart");
            if (rc != null)
            {
                // Puts the jewel on the cursor as a drag item with an amount of 1; the window's
                // focus is read while it is held.
                inv.SetupDragItem(rc, p.GetInventory(), 1);
                yield return new WaitForSecondsRealtime(0.5f);
            }
            Line("  t1073 jewel on cursor: focus " + win.JewelFocus + ", searching " + win.Searching);
            yield return Shot("jewel-focus", ArenaBumpsMax);
            // Passing null clears the drag item, so the second focus line shows the state after
            // the jewel leaves the cursor.
            inv.SetupDragItem(null, null, 1);
            yield return new WaitForSecondsRealtime(0.4f);
            Line("  t1073 after dropping it: focus " + win.JewelFocus);
            if (rc != null) p.GetInventory().RemoveItem(rc);
            inv.Hide();
            win.Close();

            // t1071: at a runecarver table the disenchant list offers the Magic and Rare items,
            // not the Common one.
            var at = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("PT_RuneCarverTable"), p.transform.position + p.transform.forward * ArenaFlat, Quaternion.identity);
            yield return new WaitForSecondsRealtime(1f);
            var square = new List<ItemDrop.ItemData>();
            // Gives three swords, one per rarity. Only the ones actually given are kept in the
            // list, so cleanup removes exactly those.
            foreach (var rar in new[] { ItemRarity.Common, ItemRarity.Magic, ItemRarity.Rare })
            {
                var w = GiveRaw(p, "SwordIron");
                if (w != null) { Rarity.Set(w, rar); square.Add(w); }
            }
            var cs = at.GetComponentInChildren<CraftingStation>();
            if (cs != null)
            {
                // SetCraftingStation is called by reflection to make the player use the spawned
                // table, as if they had walked up to it.
                Traverse.Create(p).Method("SetCraftingStation", cs).GetValue();
                inv.Show(null, 1);
                yield return new WaitForSecondsRealtime(1f);
            }
            // Reads the static tab field of CraftSalvage by reflection; the line after it logs
            // enough state to tell why a list might be empty.
            var tab = Traverse.Create(typeof(CraftSalvage)).Field("tab").GetValue<Button>();
            var homed = p.GetCurrentCraftingStation();
            Line("  t1071 station: found " + (cs != null ? cs.m_name + " craftTab " + cs.m_hasCraftTab : AgNone) + ", current " + (homed != null ? homed.m_name : AgNone) + ", stations on table " + at.GetComponentsInChildren<CraftingStation>(true).Length + ", tab " + (tab != null ? "exists, active " + tab.gameObject.activeSelf + ", in hierarchy " + tab.gameObject.activeInHierarchy : "null") + ", gui visible " + InventoryGui.IsVisible());

            // The tab is clicked only if it is active in the hierarchy, because a click on a
            // hidden tab would not show what a player sees.
            if (tab != null && tab.gameObject.activeInHierarchy)
            {
                tab.onClick.Invoke();
                yield return new WaitForSecondsRealtime(0.8f);
            }
            // Entries with no item data are shown as "?" so that they still appear in the count.
            var qset = inv.m_availableRecipes.Select(e => e.ItemData == null ? "?" : e.ItemData.m_shared.m_name + "/" + Rarity.Of(e.ItemData)).ToList();
            Line("  t1071 runecarver table " + (cs != null) + ", tab shown " + (tab != null && tab.gameObject.activeInHierarchy) + ", disenchant list " + qset.Count + ": " + string.Join(AgComma, qset) + " (expected the Magic and Rare swords, not the Common one)");
            yield return Shot("disenchant-list", ArenaBumpsMax);
            inv.Hide();
            foreach (var w in square) p.GetInventory().RemoveItem(w);
            ZNetScene.instance.Destroy(at);

            // t1084: a flint knife attacked with under a knife throw row.
            Rows(new Mod(Stat.WeaponThrow, 1f) { Form = Form.Flat, Overs = new[] { Subject.Knives } });
            yield return new WaitForSecondsRealtime(ArenaBumpsMax);
            var knife = GiveRaw(p, "KnifeFlint");
            if (knife != null)
            {
                p.EquipItem(knife);
                yield return new WaitForSecondsRealtime(0.4f);
                var kp = WeaponAffixes.For(knife, false, false, null);
                // Throws is reached by reflection and unboxed to bool. It takes the knife and
                // tells whether the throw handling treats it as thrown.
                var throws = (bool)AccessTools.Method(typeof(ThrownWeapons), "Throws").Invoke(null, new object[] { knife });
                var before = p.GetInventory().CountItems(knife.m_shared.m_name, -1, true);
                // The stamina top-up keeps a lack of stamina from blocking the attack. The second
                // StartAttack argument asks for the secondary attack.
                p.AddStamina(999f);
                var ok = p.StartAttack(null, true);
                yield return new WaitForSecondsRealtime(0.25f);
                var atk = p.m_currentAttack;
                Line("  t1084 knife: kind " + kp.Kind + ", groups " + kp.Groups + ", row "
                    + Progress.Current.Stats.Get(Stat.WeaponThrow, Subjects.Of(Subject.Knives).Slotted())
                    + ", throws " + throws + ", started " + ok
                    + ", attack " + (atk != null ? atk.m_attackType + "/" + atk.m_attackAnimation : AgNone));
                // The two-second wait lets a throw complete. A knife that left the bag shows as a
                // lower count than before.
                yield return new WaitForSecondsRealtime(2f);
                Line("  t1084 knives in bag " + before + " -> "
                    + p.GetInventory().CountItems(knife.m_shared.m_name, -1, true)
                    + ", equipped " + knife.m_equipped);
                // Every item with the knife's name is removed. ToList copies them first, so the
                // inventory is not changed while it is being enumerated.
                foreach (var it in p.GetInventory().GetAllItems().Where(k =>
                    k != null && k.m_shared.m_name == knife.m_shared.m_name).ToList())
                    p.GetInventory().RemoveItem(it);
            }
            Rows();

            // t1083: armour, evasion and rune shield read from three body armours.
            foreach (var pref in new[] { "ArmorLeatherChest", "ArmorMageChest", "ArmorIronChest" })
            {
                var arm = GiveRaw(p, pref);
                if (arm != null)
                {
                    // Both the new defences and the original armour are read with the same second
                    // argument of 1, so the two values are comparable.
                    var now = EquipmentDefences.Of(arm, 1);
                    Line("  t1083 " + pref + " (" + EquipmentDefences.Kind(arm) + "): original armour "
                        + EquipmentDefences.OriginalArmour(arm, 1).ToString("0.#") + " -> armour "
                        + now.Armour.ToString("0.#") + ", evasion " + now.Evasion.ToString("0.#")
                        + ", rune shield " + now.RuneShield.ToString("0.#"));
                    p.GetInventory().RemoveItem(arm);
                }
            }

            Line("  errors in log during the step: " + ErrStop());
        }
    }
}
