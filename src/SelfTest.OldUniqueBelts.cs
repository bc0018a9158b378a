/*
 * Runs a scripted in-game self-test of two unique belts, Hel's Tribute and Kvasir's Blood, as a
 * resumable enumerator. Each MoveNext call does one step, stores what to wait on in aikl, sets
 * aikk to the step to resume at and returns true; the last step returns false. The steps check the
 * belts' definitions and rolled affixes, that copies arrive unidentified and open only to the Rune
 * of Insight, Kvasir's potion cells, resistances and mead drinking, Hel's kill stacks and drop
 * rates by level, then take paperdoll and tooltip screenshots. DropNext, DollNext, DollHide and
 * TipNext walk an item array with the shared index ailr and pick the resume step, so their cases
 * only work in the order those helpers set. Each check goes to aikm.qll as a label, a pass
 * condition and a detail text, and the problem count in aikm.bad is printed at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Gear;
using PassiveTree.Loot;
using UnityEngine;
namespace PassiveTree
{
    public static partial class SelfTest
    {
        private sealed partial class cma : IEnumerator<object>, IDisposable, IEnumerator
        {
            /// <summary>
            /// Dispatches on aikk, the step number. While a step runs, aikk is -1, or -3 in the
            /// tooltip steps, so a re-entrant or repeated call falls to the default branch and ends
            /// the enumeration instead of redoing a step.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                try
                {
                    // Steps 0 to 19 run in a straight line. Steps 2, 20 to 25 and 27 to 28 form
                    // loops whose next step is chosen by DropNext, DollNext, DollHide and TipNext.
                    // Step 29 is the end.
                    switch (aikk)
                    {
                        // Reached once aikk is -1 or -3 after a finished run, or on any step
                        // number outside the cases below, so the enumerator just reports that it
                        // is done.
                        default:
                            return false;
                        case 0:
                            {
                                aikk = -1;
                                // aikm carries the player in p, the problem count in bad, and
                                // later the list made. Its qll and qlm calls are used by every
                                // check below.
                                aikm = new aam();
                                aikm.p = p;
                                ErrStart();
                                // Resets the problem counter before any check runs, so step 29's
                                // OK/problem line reflects this run only.
                                aikm.bad = 0;
                                // Clears the player and any Hel stacks left from an earlier run
                                // before the first wait. Without this, the equip and stack counts
                                // checked later could include stale state.
                                Clear(aikm.p);
                                UniqueBelts.HelClear();
                                aikl = W(0.3f);
                                aikk = 1;
                                return true;
                            }
                        case 1:
                            {
                                aikk = -1;
                                aikn = ObjectDB.instance;
                                aiko = aikm.p.GetInventory();
                                // The two belt prefab names drive the definition checks, the roll
                                // statistics below and, through ailq, the world-drop loop in
                                // DropNext.
                                string[] uniqueBelts = new string[2] { "PT_BeltHelsTribute", "PT_BeltKvasirsBlood" };
                                foreach (string belt in uniqueBelts)
                                {
                                    ItemDrop prefab = aikn.GetItemPrefab(belt)?.GetComponent<ItemDrop>();
                                    ItemDrop.ItemData data = prefab?.m_itemData;
                                    // When the prefab's item data has no drop prefab, the Clone
                                    // result is given the prefab object as its drop prefab, so the
                                    // checks below that read data see one.
                                    if (data != null && data.m_dropPrefab == null)
                                    {
                                        data = data.Clone();
                                        data.m_dropPrefab = prefab.gameObject;
                                    }
                                    // -1 marks a missing prefab. The check below needs exactly 0
                                    // recipes, so a missing prefab and a craftable belt both fail.
                                    int recipes = (prefab == null) ? (-1) : aikn.m_recipes.Count((Recipe r) => r != null && r.m_item == prefab);
                                    // A belt passes only if its prefab exists, it is a belt and
                                    // jewellery of Unique rarity, has no recipe and has an icon,
                                    // and ItemSockets.CanHave refuses it. The detail text falls
                                    // back to "-" where data is null.
                                    aikm.qll(belt + " item", prefab != null && Belts.Is(data) && Jewellery.Is(data) && Rarity.Of(data) == ItemRarity.Unique && recipes == 0 && data.GetIcon() != null && !ItemSockets.CanHave(data), $"'{(prefab != null ? Localization.instance.Localize(data.m_shared.m_name) : "-")}', belt {Belts.Is(data)}, rarity {((data != null) ? Rarity.Of(data).ToString() : "-")}, recipes {recipes}, icon {data?.GetIcon() != null}, sockets possible {data != null && ItemSockets.CanHave(data)} (expected belt, Unique, 0 recipes, icon, no sockets)");
                                }
                                // Fixed level-120 Plains goblin kill context, shared by the roll
                                // statistics here and by every world drop in DropNext through
                                // aikp.
                                aikp = new LootDrops.Context
                                {
                                    Source = "creature",
                                    Level = 120,
                                    Biome = "Plains",
                                    Creature = "Goblin",
                                    Pos = aikm.p.transform.position
                                };
                                // A fixed seed makes the 600 materialised belts and the drops in
                                // DropNext repeat across runs, so a range failure can be
                                // reproduced.
                                aikq = new System.Random(1810);
                                // Start values are sentinels: min 9 and max 0 stay unchanged if
                                // nothing materialises, so the range checks fail rather than pass
                                // on empty input.
                                int minFood = 9, maxFood = 0, minSlots = 9, maxSlots = 0;
                                float minResist = 99f, maxResist = 0f;
                                int helLines = 0, rolls = 300;
                                foreach (string belt2 in uniqueBelts)
                                {
                                    for (int i2 = 0; i2 < rolls; i2++)
                                    {
                                        ItemDrop.ItemData item = LootDrops.Materialize(aikp, new List<LootDrops.Reward>
                                        {
                                            new LootDrops.Reward
                                            {
                                                Prefab = aikn.GetItemPrefab(belt2),
                                                Unique = true,
                                                Rarity = ItemRarity.Unique
                                            }
                                        }, aikq).FirstOrDefault();
                                        // A reward that fails to materialise is skipped and simply
                                        // not counted. For Hel this lowers helLines below rolls,
                                        // so the Hel check still fails.
                                        if (item == null)
                                        {
                                            continue;
                                        }
                                        // Food is recorded for both belts before the Hel branch,
                                        // which is why the message reports 2 * rolls drops.
                                        int food = Implicits.Value(item, Implicits.Food);
                                        minFood = Mathf.Min(minFood, food);
                                        maxFood = Mathf.Max(maxFood, food);
                                        List<LootAffixes.Rolled> rolled = LootAffixes.Of(item);
                                        // A Hel's Tribute roll counts only if it carries exactly
                                        // one affix and that affix is HelTribute. The continue
                                        // keeps Hel affixes out of the Kvasir statistics.
                                        if (belt2 == "PT_BeltHelsTribute")
                                        {
                                            if (rolled.Count == 1 && rolled[0].Id == LootAffixes.HelTribute.Id)
                                            {
                                                helLines++;
                                            }
                                            continue;
                                        }
                                        // Kvasir affixes are scanned in any order. MeadSlots
                                        // values are truncated to int before tracking, and
                                        // AllResistMinus keeps its float value.
                                        foreach (LootAffixes.Rolled affix in rolled)
                                        {
                                            if (affix.Id == LootAffixes.MeadSlots.Id)
                                            {
                                                minSlots = Mathf.Min(minSlots, (int)affix.Value);
                                                maxSlots = Mathf.Max(maxSlots, (int)affix.Value);
                                            }
                                            if (affix.Id == LootAffixes.AllResistMinus.Id)
                                            {
                                                minResist = Mathf.Min(minResist, affix.Value);
                                                maxResist = Mathf.Max(maxResist, affix.Value);
                                            }
                                        }
                                    }
                                }
                                aikm.qll("implicit food", minFood == 1 && maxFood == 3, $"food {minFood}-{maxFood} over {2 * rolls} drops (expected 1-3)");
                                aikm.qll("Hel line", helLines == rolls, $"{helLines}/{rolls} with '{LootAffixes.HelTribute.Line()}'");
                                // Apart from staying within 30..50, the resistance rolls must span
                                // at least 15 points, so a roll that always returns one value
                                // fails. Example: rolls from 32 to 44 are in range but fail on the
                                // 12-point spread.
                                aikm.qll("Kvasir rolls", minSlots == 1 && maxSlots == 3 && minResist >= 30f && maxResist <= 50f && maxResist - minResist >= 15f, $"mead slots {minSlots}-{maxSlots} (expected 1-3), resist -{minResist:0}..-{maxResist:0} (expected 30..50)");
                                // Hands the belt names to DropNext, which drops one of each in
                                // front of the player and returns to step 2 for each.
                                ailq = uniqueBelts;
                                ailr = 0;
                                return DropNext();
                            }
                        case 2:
                            {
                                aikk = -1;
                                // The drop counts as arriving locked only if the world object
                                // exists and its item data is still unidentified after the 0.3 s
                                // wait.
                                bool arrived = ailu != null && Identify.Unidentified(ailu.m_itemData);
                                aikm.qll(ailt + " dropped locked", arrived, $"world item unidentified {arrived} (expected True)");
                                if (ailu != null)
                                {
                                    // The dropped object is destroyed through ZNetScene so the
                                    // test leaves no loose belts behind. ailu and ailt are then
                                    // cleared and ailr moves to the next name.
                                    ZNetScene.instance.Destroy(ailu.gameObject);
                                }
                                ailu = null;
                                ailt = null;
                                ailr++;
                                return DropNext();
                            }
                        case 3:
                            {
                                aikk = -1;
                                // aikv recorded what EquipItem returned in DropNext. This reads
                                // whether the belt ended up worn after the wait, since an equip
                                // refused later would still show here.
                                bool wornLocked = aikm.p.IsItemEquiped(aikr);
                                bool insightReady = RuneActions.CanTarget("PT_RuneOfInsight", aikr);
                                // The Rune of Insight is applied to both raw belts from the
                                // player's inventory. why is reused as the second out target
                                // because only the names go into the message.
                                bool applied = Identify.ApplyIn(aiko, "PT_RuneOfInsight", aikr, out var name1, out var why);
                                bool applied2 = Identify.ApplyIn(aiko, "PT_RuneOfInsight", aiks, out var name2, out why);
                                aikm.qll("locked from the start", aikt && aiku && !aikv && !wornLocked && insightReady, $"unidentified {aikt}/{aiku}, equip returned {aikv}, worn {wornLocked}, Insight can target {insightReady} (expected True/True, False, False, True)");
                                aikm.qll("revealed by the Rune of Insight", applied && applied2 && !Identify.Unidentified(aikr) && !Identify.Unidentified(aiks), $"applied {applied}/{applied2} ({name1 ?? ""}{name2 ?? ""}), unidentified now {Identify.Unidentified(aikr)}/{Identify.Unidentified(aiks)} (expected True/True, False/False)");
                                // Any one of the three crafting runes accepting the
                                // still-identified Hel belt fails the check. The belt was just
                                // revealed, so this tests refusal on unique items, not on locked
                                // ones.
                                bool crafting = RuneActions.CanTarget("PT_RuneOfSpark", aikr) || RuneActions.CanTarget("PT_RuneOfJarl", aikr) || RuneActions.CanTarget("PT_GreatRuneOfOblivion", aikr);
                                aikm.qll("crafting runes refuse it", !crafting, $"Spark/Jarl/Oblivion can target {crafting} (expected False)");
                                // Replaces Kvasir's rolled affixes with fixed values: 2 mead
                                // slots, 25 duration, 25 potency and SweepRadius resistance.
                                // Together with the food:2 implicit below, the worn checks can
                                // then expect exact counts.
                                aiks.m_customData["pt.loot"] = LootAffixes.Encode(new List<LootAffixes.Rolled>
                                {
                                    new LootAffixes.Rolled
                                    {
                                        Id = LootAffixes.MeadSlots.Id,
                                        Value = 2f
                                    },
                                    new LootAffixes.Rolled
                                    {
                                        Id = LootAffixes.KvasirMeadDuration.Id,
                                        Value = 25f
                                    },
                                    new LootAffixes.Rolled
                                    {
                                        Id = LootAffixes.KvasirMeadPotency.Id,
                                        Value = 25f
                                    },
                                    new LootAffixes.Rolled
                                    {
                                        Id = LootAffixes.AllResistMinus.Id,
                                        Value = SweepRadius
                                    }
                                });
                                aiks.m_customData["pt.implicit"] = "food:2";
                                // Fire, poison and spirit resistance are sampled before Kvasir is
                                // equipped. Steps 4 and 8 compare against these baselines.
                                StatSet kbase = Progress.Current.Stats;
                                aikw = Resistances.Of(kbase, Subject.Fire);
                                aikx = Resistances.Of(kbase, Subject.Poison);
                                aiky = Resistances.Of(kbase, Subject.Spirit);
                                aikm.p.EquipItem(aiks);
                                // The 0.5 s wait lets the equip take effect in
                                // Progress.Current.Stats before step 4 reads it.
                                aikl = W(0.5f);
                                aikk = 4;
                                return true;
                            }
                        case 4:
                            {
                                aikk = -1;
                                StatSet now = Progress.Current.Stats;
                                float fire = Resistances.Of(now, Subject.Fire);
                                // Poison with the belt but before any mead is kept in aikz, so
                                // step 5 can isolate what the mead plus potency adds.
                                aikz = Resistances.Of(now, Subject.Poison);
                                float spirit = Resistances.Of(now, Subject.Spirit);
                                // With 2 mead slots, exactly cells Potion0 and Potion1 should be
                                // open and Potion2, the third cell, closed, with 2 food slots from
                                // the food:2 implicit.
                                aikm.qll("Kvasir worn", State.Item(aikm.p, Slot.Belt) == aiks && State.PotionCount(aikm.p) == 2 && State.FoodCount(aikm.p) == 2 && State.Enabled(aikm.p, Slot.Potion1) && !State.Enabled(aikm.p, Slot.Potion2), $"belt {State.Item(aikm.p, Slot.Belt)?.m_dropPrefab?.name ?? AgNone}, potion cells {State.PotionCount(aikm.p)}, food {State.FoodCount(aikm.p)}, cell 3 open {State.Enabled(aikm.p, Slot.Potion2)} (expected Kvasir, 2, 2, False)");
                                // Each resistance must fall by 0.4 from its baseline within 0.005.
                                // Example: fire 0.10 before and -0.30 after gives -0.30 - 0.10 +
                                // 0.4 = 0, which passes.
                                aikm.qll("Kvasir resistances", Mathf.Abs(fire - aikw + 0.4f) < 0.005f && Mathf.Abs(aikz - aikx + 0.4f) < 0.005f && Mathf.Abs(spirit - aiky + 0.4f) < 0.005f, $"fire {aikw:0.##} -> {fire:0.##}, poison {aikx:0.##} -> {aikz:0.##}, spirit {aiky:0.##} -> {spirit:0.##} (expected each -0.40)");
                                aila = Give(aikm.p, "MeadTasty");
                                ailb = Give(aikm.p, "MeadPoisonResist");
                                if (aila != null)
                                {
                                    // A stack of 3 lets the test watch one drink take it to 2 in
                                    // step 5 and a second to 1 in step 6.
                                    aila.m_stack = 3;
                                }
                                ailc = aila != null && State.Assign(aikm.p, Slot.Potion0, aila);
                                aild = ailb != null && State.Assign(aikm.p, Slot.Potion1, ailb);
                                // The frost mead goes into the closed third cell. The step 5 check
                                // expects this assign to fail and no frost status to start.
                                ailf = (aile = Give(aikm.p, "MeadFrostResist")) != null && State.Assign(aikm.p, Slot.Potion2, aile);
                                // The cells may hold a different item than the one given, so the
                                // mead references are re-read from the bound cells and fall back
                                // to the given items. Later stack and status checks then follow
                                // the bound copies.
                                aila = State.Bound(aikm.p, Slot.Potion0) ?? aila;
                                ailb = State.Bound(aikm.p, Slot.Potion1) ?? ailb;
                                aikl = W(0.8f);
                                aikk = 5;
                                return true;
                            }
                        case 5:
                            {
                                aikk = -1;
                                ailg = aikm.p.GetSEMan();
                                // Status hashes default to 0 when a mead has no consume effect, so
                                // the lookups below find nothing and the check fails instead of
                                // throwing.
                                ailh = (aila?.m_shared.m_consumeStatusEffect != null) ? aila.m_shared.m_consumeStatusEffect.NameHash() : 0;
                                int poisonHash = (ailb?.m_shared.m_consumeStatusEffect != null) ? ailb.m_shared.m_consumeStatusEffect.NameHash() : 0;
                                int frostHash = (aile?.m_shared.m_consumeStatusEffect != null) ? aile.m_shared.m_consumeStatusEffect.NameHash() : 0;
                                float baseTtl = (aila?.m_shared.m_consumeStatusEffect != null) ? aila.m_shared.m_consumeStatusEffect.m_ttl : 0f;
                                StatusEffect tasty = ailg.GetStatusEffect(ailh);
                                // Passing needs both placements, a refused third cell, active
                                // tasty and poison statuses, no frost status, one drink taken from
                                // the stack of 3, and a tasty timer longer than its own m_ttl
                                // times ArenaFlat.
                                aikm.qll("meads in the cells drunk by themselves", ailc && aild && !ailf && tasty != null && ailg.GetStatusEffect(poisonHash) != null && ailg.GetStatusEffect(frostHash) == null && aila.m_stack == 2 && tasty.m_ttl > baseTtl * ArenaFlat, $"placed {ailc}/{aild}, closed cell 3 took a mead {ailf}; tasty status {tasty != null} (timer {(tasty?.m_ttl):0.#} of its own {baseTtl:0.#}), stack {aila?.m_stack}, poison resist {ailg.GetStatusEffect(poisonHash) != null}, frost resist (closed cell) {ailg.GetStatusEffect(frostHash) != null} (expected True/True, False; True, timer x1.25, stack 2, True, False)");
                                StatSet bonussed = Progress.Current.Stats;
                                // Poison now minus aikz, the belt-only poison value, is what the
                                // mead and the belt's potency add together. The check requires at
                                // least 0.12.
                                float potency = Resistances.Of(bonussed, Subject.Poison) - aikz;
                                aikm.qll("potency raises the mead's resistance", potency >= 0.12f, $"poison resistance from potency +{potency:0.###} (expected at least +0.125 on top of the mead's own grade: the belt's 25% times the bottle's own brewing power)");
                                Line($"  uniquebelts waiting past the tasty mead's duration ({(tasty?.m_ttl ?? baseTtl):0} s)...");
                                // Waits the tasty status's live timer, or the mead's own duration
                                // if no status was found, plus 2 s. By then the status has run out
                                // and step 6 can see it re-drunk.
                                aikl = W((tasty?.m_ttl ?? baseTtl) + 2f);
                                aikk = 6;
                                return true;
                            }
                        case 6:
                            {
                                aikk = -1;
                                StatusEffect again = ailg.GetStatusEffect(ailh);
                                // A re-drink is shown by an active tasty status together with the
                                // stack dropping from 2 to 1.
                                aikm.qll("drunk again when it ran out", again != null && aila.m_stack == 1, $"tasty status {again != null}, stack {aila.m_stack} (expected True, 1)");
                                aikl = Shot("uniquebelts-kvasir-status");
                                aikk = 7;
                                return true;
                            }
                        case 7:
                            {
                                aikk = -1;
                                // Taking Kvasir off is checked after 0.8 s in step 8 against the
                                // fire baseline saved before it was worn.
                                aikm.p.UnequipItem(aiks);
                                aikl = W(0.8f);
                                aikk = 8;
                                return true;
                            }
                        case 8:
                            {
                                aikk = -1;
                                int asTaken = aila.m_stack;
                                StatSet back = Progress.Current.Stats;
                                float fire = Resistances.Of(back, Subject.Fire);
                                // asTaken only goes into the message. Only the fire resistance's
                                // return to aikw within 0.005 decides the result.
                                aikm.qll("resistances back", Mathf.Abs(fire - aikw) < 0.005f, $"fire {fire:0.##} (expected {aikw:0.##}), stack {asTaken}");
                                // Puts on Hel's Tribute for the kill-stack steps 9 to 17.
                                aikm.p.EquipItem(aikr);
                                aikl = W(0.5f);
                                aikk = 9;
                                return true;
                            }
                        case 9:
                            {
                                aikk = -1;
                                aikm.made = new List<Character>();
                                StatSet bse = Progress.Current.Stats;
                                // Move speed, attack speed and armour are sampled with Hel worn
                                // and no stacks. Later steps require each to rise by set margins
                                // and move speed to fall back exactly.
                                aili = bse.Get(Stat.MoveSpeedPct);
                                ailj = bse.Get(Stat.AttackSpeedPct);
                                ailk = bse.Get(Stat.ArmorPct);
                                // aikm.qlm is called with a rarity and a set of mods and returns
                                // what to wait on. Its list is aikm.made, which step 19 passes to
                                // Gone.
                                aikl = aikm.qlm(ItemRarity.Rare, RarityMods.Mod.Swift | RarityMods.Mod.Furious | RarityMods.Mod.Armored | RarityMods.Mod.Keen);
                                aikk = 10;
                                return true;
                            }
                        case 10:
                            {
                                aikk = -1;
                                List<RarityMods.Mod> stacks = UniqueBelts.HelActive().ToList();
                                StatSet bset = Progress.Current.Stats;
                                float moveSpeed = bset.Get(Stat.MoveSpeedPct);
                                float attackSpeed = bset.Get(Stat.AttackSpeedPct);
                                float armor = bset.Get(Stat.ArmorPct);
                                // A stack counts as fresh if 55 to 60 s remain. All over an empty
                                // list is true, so the Count == 3 test below is what catches
                                // having no stacks.
                                bool fullDurations = stacks.All((RarityMods.Mod b) => UniqueBelts.HelLeft(b) > 55f && UniqueBelts.HelLeft(b) <= 60f);
                                // Four mods were passed but three stacks are expected, with Keen
                                // not among them and HelCounter reading "3".
                                aikm.qll("rare kill stacks", stacks.Count == 3 && !stacks.Contains(RarityMods.Mod.Keen) && fullDurations && UniqueBelts.HelCounter() == "3", "stacks [" + string.Join(AgComma, stacks.Select((RarityMods.Mod b) => RarityMods.IdOf(b) + " " + UniqueBelts.HelLeft(b).ToString("0") + "s").ToArray()) + "], status counter '" + UniqueBelts.HelCounter() + "' (expected swift, furious, armored ~60 s each, no keen, counter 3)");
                                // The margins 0.1, 0.1 and 0.2 sit below the expected +0.15, +0.15
                                // and +0.30 given in the message, so small rounding still passes.
                                aikm.qll("mapped effects", moveSpeed > aili + 0.1f && attackSpeed > ailj + 0.1f && armor > ailk + 0.2f, $"move speed {aili:0.##} -> {moveSpeed:0.##}, attack speed {ailj:0.##} -> {attackSpeed:0.##}, armour {ailk:0.##} -> {armor:0.##} (expected +0.15, +0.15, +0.30)");
                                aikl = Shot("uniquebelts-hel-status", 0.4f);
                                aikk = 11;
                                return true;
                            }
                        case 11:
                            {
                                aikk = -1;
                                // The 2.5 s pause lets Furious run down, so a refreshed Swift must
                                // end up more than 2 s ahead of it.
                                aikl = W(2.5f);
                                aikk = 12;
                                return true;
                            }
                        case 12:
                            {
                                aikk = -1;
                                aikl = aikm.qlm(ItemRarity.Rare, RarityMods.Mod.Swift);
                                aikk = 13;
                                return true;
                            }
                        case 13:
                            {
                                aikk = -1;
                                float refreshed = UniqueBelts.HelLeft(RarityMods.Mod.Swift);
                                float untouched = UniqueBelts.HelLeft(RarityMods.Mod.Furious);
                                // Refreshing Swift must not add a stack, so the count stays 3.
                                // Example: Swift back near 60 s with Furious near 57 s passes
                                // because 60 > 57 + 2.
                                aikm.qll("re-kill refreshes", UniqueBelts.HelActive().Count() == 3 && refreshed > untouched + 2f, $"stacks {UniqueBelts.HelActive().Count()}, swift {refreshed:0.#} s, furious {untouched:0.#} s (expected 3, swift refreshed above furious)");
                                // The stack count is saved before the magic kill so step 14 can
                                // require it unchanged.
                                aill = UniqueBelts.HelActive().Count();
                                aikl = aikm.qlm(ItemRarity.Magic, RarityMods.Mod.Hardy);
                                aikk = 14;
                                return true;
                            }
                        case 14:
                            {
                                aikk = -1;
                                aikm.qll("magic kill", !UniqueBelts.HelActive().Contains(RarityMods.Mod.Hardy) && UniqueBelts.HelActive().Count() == aill, $"hardy gained {UniqueBelts.HelActive().Contains(RarityMods.Mod.Hardy)} (expected False)");
                                // Clears stacks before the expiry test so only the 1.5 s Swift
                                // stack from step 15 is active.
                                UniqueBelts.HelClear();
                                aikl = W(0.3f);
                                aikk = 15;
                                return true;
                            }
                        case 15:
                            {
                                aikk = -1;
                                // A Swift stack lasting 1.5 s is gained directly. Step 16 samples
                                // at 0.4 s while it is active, and step 17 at 2.4 s, after it has
                                // run out.
                                UniqueBelts.HelGain(new[] { RarityMods.Mod.Swift }, 1.5f);
                                aikl = W(0.4f);
                                aikk = 16;
                                return true;
                            }
                        case 16:
                            {
                                aikk = -1;
                                ailm = Progress.Current.Stats.Get(Stat.MoveSpeedPct);
                                aikl = W(2f);
                                aikk = 17;
                                return true;
                            }
                        case 17:
                            {
                                aikk = -1;
                                float gone = Progress.Current.Stats.Get(Stat.MoveSpeedPct);
                                // Move speed must go up by more than 0.1 while the stack lives and
                                // then return to the no-stack value within 0.001, with no stack
                                // left.
                                aikm.qll("stack expires", ailm > aili + 0.1f && Mathf.Abs(gone - aili) < 0.001f && !UniqueBelts.HelActive().Any(), $"move speed {aili:0.##} -> {ailm:0.##} -> {gone:0.##} (expected up, then back)");
                                // Hel is taken off so the rare kill in step 18 can show that
                                // stacks need the belt worn.
                                aikm.p.UnequipItem(aikr);
                                aikl = W(0.3f);
                                aikk = 18;
                                return true;
                            }
                        case 18:
                            {
                                aikk = -1;
                                aikl = aikm.qlm(ItemRarity.Rare, RarityMods.Mod.Swift);
                                aikk = 19;
                                return true;
                            }
                        case 19:
                            {
                                aikk = -1;
                                aikm.qll("without the belt", !UniqueBelts.HelActive().Any(), $"stacks {UniqueBelts.HelActive().Count()} (expected 0)");
                                // The creatures listed in aikm.made are passed to Gone, and the
                                // Hel stacks are cleared again before the drop-rate runs.
                                Gone(aikm.made);
                                UniqueBelts.HelClear();
                                // UniqueChance is forced to 1 for the level sweep and restored in
                                // finally, so a throwing check cannot leave it raised. The saved
                                // value is also used in the chance estimate below.
                                float chance = LootCatalog.UniqueChance;
                                try
                                {
                                    LootCatalog.UniqueChance = 1f;
                                    // The levels sit on both sides of the 25 and 80 thresholds the
                                    // check below enforces. 24 and 79 must not drop the newer
                                    // belt, while 25 and 80 must.
                                    int[] levels = new int[5] { 24, 25, 79, 80, 120 };
                                    foreach (int level in levels)
                                    {
                                        int rolls = 3000, seen = 0, hel = 0, kvasir = 0;
                                        // Each level gets its own fixed seed, 2500 plus the level,
                                        // so the counts repeat across runs.
                                        System.Random rnd = new System.Random(2500 + level);
                                        for (int iq = 0; iq < rolls; iq++)
                                        {
                                            LootDrops.Context ctx = new LootDrops.Context();
                                            ctx.Source = "creature";
                                            ctx.Level = level;
                                            ctx.Biome = "Plains";
                                            ctx.Creature = "Goblin";
                                            // A quantity of 200 per roll raises the number of
                                            // rewards per kill, so 3000 rolls give enough uniques
                                            // for the "greater than 0" checks.
                                            ctx.Quantity = 200f;
                                            ctx.Pos = aikm.p.transform.position;
                                            foreach (LootDrops.Reward item in LootDrops.Roll(ctx, rnd))
                                            {
                                                // Only rewards flagged Unique with a prefab count
                                                // toward seen; the two belts are then counted by
                                                // prefab name.
                                                if (item.Unique && item.Prefab != null)
                                                {
                                                    seen++;
                                                    if (item.Prefab.name == "PT_BeltHelsTribute")
                                                    {
                                                        hel++;
                                                    }
                                                    if (item.Prefab.name == "PT_BeltKvasirsBlood")
                                                    {
                                                        kvasir++;
                                                    }
                                                }
                                            }
                                        }
                                        List<LootCatalog.EntryDef> uniquePool = LootDrops.UniquePool(new LootDrops.Context
                                        {
                                            Source = "creature",
                                            Level = level,
                                            Biome = "Plains",
                                            Creature = "Goblin"
                                        });
                                        // The weight total is not lower than UniqueWeightFloor,
                                        // matching the share formula below. It only appears in the
                                        // message.
                                        float total = Mathf.Max(uniquePool.Sum((LootCatalog.EntryDef e) => e.Weight), LootCatalog.UniqueWeightFloor);
                                        // Below 25 Hel must never drop and from 25 it must drop at
                                        // least once. Kvasir follows the same rule at 80. Example:
                                        // level 79 passes with hel 12 and kvasir 0.
                                        bool ok = ((level >= 25) ? (hel > 0) : (hel == 0)) && ((level >= 80) ? (kvasir > 0) : (kvasir == 0));
                                        aikm.qll("drop at level " + level, ok, $"{rolls} rolls x200 quantity: uniques {seen}, Hel {hel} ({((seen > 0) ? (100f * hel / seen) : 0f):0.###}% of unique drops), Kvasir {kvasir} ({((seen > 0) ? (100f * kvasir / seen) : 0f):0.###}%); pool [{string.Join(AgComma, uniquePool.Select((LootCatalog.EntryDef e) => e.Id + " " + e.Weight).ToArray())}], weight total {total} (expected Hel {((level >= 25) ? ">0" : "0")}, Kvasir {((level >= 80) ? ">0" : "0")})");
                                    }
                                }
                                finally
                                {
                                    LootCatalog.UniqueChance = chance;
                                }
                                // Sources missing from LootCatalog.Sources are skipped, so only
                                // the defined kill sources get a chance line.
                                string[] areaSources = new string[3] { "creature", "elite", "boss" };
                                foreach (string source in areaSources)
                                {
                                    if (!LootCatalog.Sources.TryGetValue(source, out var def))
                                    {
                                        continue;
                                    }
                                    // Per-kill rate of the unique channel with the restored
                                    // UniqueChance. Example: Lambda 0.5, Gear 2, Currency 1, Jewel
                                    // 1 give 0.5 × (1 - 1/4) × 2/3 × chance = 0.25 × chance.
                                    float channel = def.Lambda * (1f - def.Jewel / (def.Gear + def.Currency + def.Jewel)) * def.Gear / (def.Gear + def.Currency) * chance;
                                    var probes = new (string, float, int)[4]
                                    {
                                        ("PT_BeltHelsTribute", 0.15f, 50),
                                        ("PT_BeltKvasirsBlood", 0.09f, 90),
                                        ("PT_BeltHelsTribute", 0.15f, 120),
                                        ("PT_BeltKvasirsBlood", 0.09f, 120)
                                    };
                                    for (int l = 0; l < probes.Length; l++)
                                    {
                                        // Each probe is a belt, a fallback weight used when the
                                        // pool at that level lacks the belt, and the level to
                                        // query.
                                        var (id, fallback, level2) = probes[l];
                                        List<LootCatalog.EntryDef> pool = LootDrops.UniquePool(new LootDrops.Context
                                        {
                                            Source = source,
                                            Level = level2,
                                            Biome = "Plains",
                                            Creature = "Goblin"
                                        });
                                        LootCatalog.EntryDef hit = pool.FirstOrDefault((LootCatalog.EntryDef x) => x.Id == id);
                                        float weight = ((hit != null) ? hit.Weight : fallback);
                                        // The belt's share of the unique pool, with the total not
                                        // lower than UniqueWeightFloor so an empty pool cannot
                                        // divide by zero.
                                        float share = weight / Mathf.Max(pool.Sum((LootCatalog.EntryDef x) => x.Weight), LootCatalog.UniqueWeightFloor);
                                        // Logs the odds rather than checking them. Example:
                                        // channel 0.001 and share 0.1 give 1 in 10,000 kills.
                                        Line($"  uniquebelts real chance, {source} kill at level {level2}: {id} 1 in {1f / (channel * share):N0} kills (channel {channel:0.#######}/kill, share {share:0.#####}, rarity bonus 0)");
                                    }
                                }
                                // DollNext equips each of the two belts in turn and runs steps 20
                                // to 25 for each, using ailr as the index.
                                ailv = new ItemDrop.ItemData[2] { aikr, aiks };
                                ailr = 0;
                                return DollNext();
                            }
                        case 20:
                            {
                                aikk = -1;
                                InventoryGui.instance.Show(null);
                                // Waits LumShare seconds after opening the inventory before the
                                // front screenshot.
                                aikl = W(LumShare);
                                aikk = 21;
                                return true;
                            }
                        case 21:
                            {
                                aikk = -1;
                                aikl = Shot("uniquebelts-doll-" + ailw.m_dropPrefab.name);
                                aikk = 22;
                                return true;
                            }
                        case 22:
                            {
                                aikk = -1;
                                // Without a current sheet the back view is skipped and the
                                // inventory is hidden right away.
                                ailx = Module.CurrentSheet;
                                if (ailx != null)
                                {
                                    // Turns the portrait 180 degrees for a back screenshot. Step
                                    // 23 turns it back by -180 so the next belt starts from the
                                    // front.
                                    ailx.TurnPortrait(180f);
                                    aikl = Shot("uniquebelts-doll-back-" + ailw.m_dropPrefab.name, 0.5f);
                                    aikk = 23;
                                    return true;
                                }
                                return DollHide();
                            }
                        case 23:
                            {
                                aikk = -1;
                                ailx.TurnPortrait(-180f);
                                return DollHide();
                            }
                        case 24:
                            {
                                aikk = -1;
                                // Takes the belt off after its screenshots so only the next belt
                                // from ailv is worn when the loop comes back.
                                aikm.p.UnequipItem(ailw);
                                aikl = W(0.3f);
                                aikk = 25;
                                return true;
                            }
                        case 25:
                            {
                                aikk = -1;
                                ailx = null;
                                ailw = null;
                                ailr++;
                                return DollNext();
                            }
                        case 26:
                            {
                                aikk = -1;
                                // ailo holds the player grid, or null without an inventory GUI,
                                // and is passed to SgShow for each tooltip.
                                ailo = (InventoryGui.instance != null) ? InventoryGui.instance.m_playerGrid : null;
                                ailp = new Harmony("pov.selftest.uniquebelts");
                                try
                                {
                                    // SgFreezeTip is installed as a prefix on UITooltip.LateUpdate
                                    // and sgFreeze is set. If patching throws, the message is
                                    // logged and the tooltip shots still run.
                                    ailp.Patch(AccessTools.Method(typeof(UITooltip), "LateUpdate"), new HarmonyMethod(typeof(SelfTest), "SgFreezeTip"));
                                    sgFreeze = true;
                                }
                                catch (Exception e3)
                                {
                                    Line("  ! patch: " + e3.Message);
                                }
                                // From here each tooltip step keeps aikk at -3 rather than -1
                                // while it runs.
                                aikk = -3;
                                // The third entry, ailn, is the extra Kvasir belt given in
                                // DollNext. TipNext skips any null entry.
                                ailv = new ItemDrop.ItemData[3] { aikr, aiks, ailn };
                                ailr = 0;
                                return TipNext();
                            }
                        case 27:
                            {
                                aikk = -3;
                                // Tooltip screenshots get a "-locked" suffix when the item is
                                // still unidentified, so locked and revealed tooltips land in
                                // separate files.
                                aikl = Shot("uniquebelts-tip-" + ailw.m_dropPrefab.name + (Identify.Unidentified(ailw) ? "-locked" : ""), 0.4f);
                                aikk = 28;
                                return true;
                            }
                        case 28:
                            {
                                aikk = -3;
                                ailw = null;
                                ailr++;
                                return TipNext();
                            }
                        case 29:
                            {
                                aikk = -1;
                                // Summary line built from the problem count gathered by all the
                                // checks above, followed by the errors collected since ErrStart in
                                // step 0.
                                Line((aikm.bad == 0) ? "  unique belts: OK" : $"  unique belts: {aikm.bad} problem(s)");
                                Line("  errors: " + ErrStop());
                                return false;
                            }
                    }
                }
                catch
                {
                    ((IDisposable)this).Dispose();
                    // The enumerator is disposed before the exception is rethrown, so a failing
                    // step still runs the Dispose cleanup.
                    throw;
                }
            }

            /// <summary>
            /// Drops one materialised copy of each name in ailq about 2 units in front of the
            /// player and one unit up, and returns to step 2. After the last one it moves on to the
            /// equip tests.
            /// </summary>
            private bool DropNext()
            {
                if (ailr < ailq.Length)
                {
                    ailt = ailq[ailr];
                    ItemDrop.ItemData dr = LootDrops.Materialize(aikp, new List<LootDrops.Reward>
                    {
                        new LootDrops.Reward
                        {
                            Prefab = aikn.GetItemPrefab(ailt),
                            Unique = true,
                            Rarity = ItemRarity.Unique
                        }
                    }, aikq).FirstOrDefault();
                    // If materialising fails, no world item is made and ailu is null, so step 2
                    // reports this belt as not arriving locked.
                    ailu = (dr != null) ? ItemDrop.DropItem(dr, 1, aikm.p.transform.position + Fw(aikm.p) * 2f + Vector3.up, Quaternion.identity) : null;
                    aikl = W(0.3f);
                    aikk = 2;
                    return true;
                }
                // GiveRaw puts a fresh copy of each belt in the inventory. Whether each is
                // unidentified and what EquipItem returns on the Hel belt are saved for the step 3
                // check.
                ailq = null;
                aikr = GiveRaw(aikm.p, "PT_BeltHelsTribute");
                aiks = GiveRaw(aikm.p, "PT_BeltKvasirsBlood");
                aikt = Identify.Unidentified(aikr);
                aiku = Identify.Unidentified(aiks);
                aikv = aikm.p.EquipItem(aikr);
                aikl = W(0.3f);
                aikk = 3;
                return true;
            }

            /// <summary>
            /// Loops the paperdoll steps over ailv. When the list is done, it gives a new Kvasir
            /// belt for the tooltip pass and opens the inventory before step 26.
            /// </summary>
            private bool DollNext()
            {
                if (ailr < ailv.Length)
                {
                    ailw = ailv[ailr];
                    aikm.p.EquipItem(ailw);
                    aikl = W(0.5f);
                    aikk = 20;
                    return true;
                }
                ailv = null;
                ailn = GiveRaw(aikm.p, "PT_BeltKvasirsBlood");
                InventoryGui.instance?.Show(null);
                aikl = W(1f);
                aikk = 26;
                return true;
            }

            /// <summary>
            /// Shared exit from step 22 and step 23. It hides the inventory and goes to step 24 to
            /// unequip the current belt.
            /// </summary>
            private bool DollHide()
            {
                InventoryGui.instance.Hide();
                aikl = W(0.3f);
                aikk = 24;
                return true;
            }

            /// <summary>
            /// Shows a tooltip for the next non-null item through SgShow and goes to step 27. When
            /// none are left, it calls aily, hides the inventory and goes to step 29.
            /// </summary>
            private bool TipNext()
            {
                while (ailr < ailv.Length)
                {
                    ailw = ailv[ailr];
                    if (ailw != null)
                    {
                        aikl = SgShow(ailo, ailw);
                        aikk = 27;
                        return true;
                    }
                    ailr++;
                }
                ailv = null;
                aily();
                InventoryGui.instance?.Hide();
                aikl = W(0.3f);
                aikk = 29;
                return true;
            }
        }
    }
}
