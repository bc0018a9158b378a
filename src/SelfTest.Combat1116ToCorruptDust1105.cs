/*
 * Runs in-game self-test coroutines that put the player into scenarios, let a few seconds of play
 * pass with timed waits, check the results and print a one-line summary per step. Combat1116Step
 * covers aftershocks, returning thrown weapons, dual wielding, the axe throw attack, combo stacks
 * and the Storm Crown aura. CorruptAscend1117Step covers branding corrupted uniques.
 * CorruptDust1105Step covers dust from disenchanting corrupted items. Each step resets the shared
 * acBad counter and brackets its work with ErrStart and ErrStop, so its summary reports only its
 * own failures and errors. The helpers at the end restore a lifted player, despawn objects, and
 * count or clear nearby drops.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Raises the player 2 units, asks LevitateStorm.Soak for its count with 8f, and returns
        /// that count. The finally block puts the player back at the saved position even if Soak
        /// throws.
        /// </summary>
        private static int SoakLifted(Player p)
        {
            Vector3 position = p.transform.position;
            p.transform.position = position + Vector3.up * 2f;
            int result;
            try
            {
                result = LevitateStorm.Soak(p, 8f);
            }
            finally
            {
                p.transform.position = position;
            }
            return result;
        }

        /// <summary>
        /// Skips a null object and does nothing when no ZNetScene exists. Otherwise it removes the
        /// object through ZNetScene.Destroy.
        /// </summary>
        private static void Despawn(GameObject go)
        {
            if (go != null && ZNetScene.instance != null)
            {
                ZNetScene.instance.Destroy(go);
            }
        }

        private static IEnumerator Combat1116Step(Player p)
        {
            ErrStart();
            // Reset here so the summary at the end counts only this step's failed checks.
            acBad = 0;
            Clear(p);
            Rows();
            yield return ToArena(p);
            // God mode keeps the player alive through the troll and aura scenarios; it is switched
            // off just before the summary.
            p.SetGodMode(true);
            // Flattened forward used to place every spawn level with the player: looking 45° down,
            // (0, -0.707, 0.707) becomes (0, 0, 1) after y is zeroed and the vector normalized.
            Vector3 fwd = p.transform.forward;
            fwd.y = 0f;
            fwd.Normalize();
            GameObject dummyPrefab = ZNetScene.instance.GetPrefab("piece_TrainingDummy");
            Character dummy;
            string label;
            // Without the training dummy only the aftershock check is skipped; the rest of the
            // step still runs.
            if (dummyPrefab == null)
            {
                Line("  t2354: SKIP, no piece_TrainingDummy in this game");
            }
            else
            {
                // Placed 2.2 units ahead and turned by -fwd so it faces the player.
                GameObject dummyObject = UnityEngine.Object.Instantiate<GameObject>(dummyPrefab, p.transform.position + fwd * 2.2f, Quaternion.LookRotation(-fwd));
                yield return W(0.6f);
                dummy = dummyObject.GetComponentInChildren<Character>();
                ItemDrop.ItemData sledge = Give(p, "SledgeIron");
                yield return Wield(p, sledge, 4f);
                // A chance of 1 limited to the Slam subject should make every sledge slam erupt.
                Rows(new Mod(Stat.AftershockChance, 1f, false)
                {
                    Overs = new Subject[1] { Subject.Slam }
                });
                yield return W(0.3f);
                // Snapshot of the running counter, so only eruptions from this swing count in the
                // check.
                int erupted = Aftershock.Erupted;
                int struck = 0;
                Face(p, dummy);
                p.AddStamina(999f);
                p.StartAttack(null, false);
                // Polls every 0.1 s for about 3 s. LastStruck is read only after a new eruption,
                // and the largest value seen is kept.
                for (float t = 0f; t < 3f; t += 0.1f)
                {
                    yield return W(0.1f);
                    if (Aftershock.Erupted > erupted)
                    {
                        struck = Mathf.Max(struck, Aftershock.LastStruck);
                    }
                }
                Ac(dummy != null && Aftershock.Erupted > erupted && struck >= 1, string.Format("t2354 sledge slam at the training dummy: aftershocks {0}, creatures the aftershock struck {1} ({2}) (expected 1+, 1+)", Aftershock.Erupted - erupted, struck, Aftershock.Last));
                if (dummyObject != null)
                {
                    ZNetScene.instance.Destroy(dummyObject);
                }
                p.UnequipItem(sledge, true);
                Rows();
                yield return W(0.3f);
            }
            Clear(p);
            // Heavy grip plus free dual wield should let two two-handed battleaxes be held
            // together.
            Rows(new Mod(Stat.HeavyGrip, 1f, false), new Mod(Stat.FreeDualWield, 1f, false));
            yield return W(0.4f);
            ItemDrop.ItemData first = Give(p, "Battleaxe");
            ItemDrop.ItemData second = Give(p, "Battleaxe");
            yield return Wield(p, first, 4f);
            // Reserve followed by Finish with true simulates the second axe coming back to the
            // player while the first is already wielded.
            bool reserved = ThrownSlots.Reserve(p, second, null);
            ThrownSlots.Finish(p, second, true, p.transform.position, Quaternion.identity);
            yield return W(0.6f);
            Ac(reserved && p.IsItemEquiped(first) && p.IsItemEquiped(second), string.Format("t2321 one battleaxe in hand, the other returns: both in hand {0}/{1} (R={2} L={3})", p.IsItemEquiped(first), p.IsItemEquiped(second), p.m_rightItem?.m_shared?.m_name ?? "-", p.m_leftItem?.m_shared?.m_name ?? "-"));
            p.UnequipItem(first, false);
            p.UnequipItem(second, false);
            yield return W(0.3f);
            // The non-short-circuit & runs both Reserve calls even when the first returns false,
            // so both axes are always reserved before they return together.
            bool bothReserved = ThrownSlots.Reserve(p, first, null) & ThrownSlots.Reserve(p, second, null);
            ThrownSlots.Finish(p, first, true, p.transform.position, Quaternion.identity);
            ThrownSlots.Finish(p, second, true, p.transform.position, Quaternion.identity);
            yield return W(0.8f);
            Ac(bothReserved && p.IsItemEquiped(first) && p.IsItemEquiped(second), string.Format("t2321 both battleaxes return at once: both in hand {0}/{1} (R={2} L={3})", p.IsItemEquiped(first), p.IsItemEquiped(second), p.m_rightItem?.m_shared?.m_name ?? "-", p.m_leftItem?.m_shared?.m_name ?? "-"));
            Clear(p);
            Rows();
            yield return W(0.3f);
            Clear(p);
            // Only free dual wield, in flat form; two one-handed axes wielded one after the other
            // should fill both hands.
            Rows(new Mod(Stat.FreeDualWield, 1f, false)
            {
                Form = Form.Flat
            });
            yield return W(0.4f);
            ItemDrop.ItemData axe1 = Give(p, "AxeBronze");
            ItemDrop.ItemData axe2 = Give(p, "AxeBronze");
            yield return Wield(p, axe1, 4f);
            yield return W(0.2f);
            yield return Wield(p, axe2, 4f);
            yield return W(0.4f);
            // Trinkets.HandOccupied is printed only to help explain a failure.
            Ac(p.IsItemEquiped(axe1) && p.IsItemEquiped(axe2) && p.m_leftItem != null && p.m_rightItem != null, string.Format("t2342 two bronze axes with Free Pair: both in hand {0}/{1} (R={2} L={3}, hand occupied by trinkets {4})", p.IsItemEquiped(axe1), p.IsItemEquiped(axe2), p.m_rightItem?.m_shared?.m_name ?? "-", p.m_leftItem?.m_shared?.m_name ?? "-", Trinkets.HandOccupied));
            Clear(p);
            Rows();
            yield return W(0.3f);
            ItemDrop.ItemData axe = Give(p, "AxeBronze");
            Mod throwRow = new Mod(Stat.WeaponThrow, 1f, false)
            {
                Form = Form.Flat,
                Overs = new Subject[1] { Subject.Axes }
            };
            // Builds a set from the extra rows followed by the throw row, so the three sets differ
            // only in the +50% row under test.
            Func<IEnumerable<Mod>, StatSet> withThrow = delegate(IEnumerable<Mod> extra)
            {
                StatSet set = new StatSet();
                foreach (Mod row in extra)
                {
                    set.AddAll(new[] { row });
                }
                set.AddAll(new[] { throwRow });
                return set;
            };
            StatSet plainSet = withThrow(Array.Empty<Mod>());
            StatSet meleeSet = withThrow(new Mod[1]
            {
                new Mod(Stat.DamagePct, 0.5f, false)
                {
                    Form = Form.Inc,
                    Overs = new Subject[1] { Subject.Melee }
                }
            });
            StatSet projectileSet = withThrow(new Mod[1]
            {
                new Mod(Stat.DamagePct, 0.5f, false)
                {
                    Form = Form.Inc,
                    Overs = new Subject[1] { Subject.Projectile }
                }
            });
            // The same axe with an empty set gives the attack without the throw row, for the
            // contrast check.
            Attack thrown = AltAttacks.Effective(axe, plainSet);
            Attack unthrown = AltAttacks.Effective(axe, new StatSet());
            float baseDamage = Preview.Total(axe, plainSet, thrown);
            float meleeDamage = Preview.Total(axe, meleeSet, AltAttacks.Effective(axe, meleeSet));
            float projectileDamage = Preview.Total(axe, projectileSet, AltAttacks.Effective(axe, projectileSet));
            // Passes when the throw is a projectile attack and the plain attack is not, a melee
            // bonus moves damage by less than 0.01, and a projectile bonus raises it by more than
            // 0.01.
            Ac(thrown != null && ProjectileMods.IsProjectileAttack(thrown) && !ProjectileMods.IsProjectileAttack(unthrown) && Mathf.Abs(meleeDamage - baseDamage) < 0.01f && projectileDamage > baseDamage + 0.01f, string.Format("t2355 Throw the Axe alt attack: a throw {0} (without the row {1}), damage {2:0.0}; +50% melee -> {3:0.0} (expected the same), +50% projectile -> {4:0.0} (expected more)", ProjectileMods.IsProjectileAttack(thrown), ProjectileMods.IsProjectileAttack(unthrown), baseDamage, meleeDamage, projectileDamage));
            p.GetInventory().RemoveItem(axe);
            // Reuses the dummy variable for a troll 2.2 units ahead, facing the player.
            dummy = RcSpawn("Troll", p.transform.position + fwd * 2.2f, -fwd);
            yield return W(0.8f);
            if (dummy != null)
            {
                // With its AI off and a million health, the troll stays put and survives all three
                // swings.
                MonsterAI monsterAI = dummy.GetComponent<MonsterAI>();
                if (monsterAI != null)
                {
                    monsterAI.enabled = false;
                }
                dummy.SetMaxHealth(1000000f);
                dummy.SetHealth(1000000f);
            }
            // A 5% increase per link taken from StreakLinks; the combos below only check that
            // stacks appear, not their damage.
            Mod streak = new Mod(Stat.DamagePct, 0.05f, false)
            {
                Form = Form.Inc,
                From = AffixSource.StreakLinks,
                Per = 1f
            };
            // Label and rows per case; every case shares the streak row, and the middle case adds
            // a knife throw row to check that it still builds stacks.
            ValueTuple<string, Mod[]>[] combos = new ValueTuple<string, Mod[]>[3]
            {
                new ValueTuple<string, Mod[]>("knife", new Mod[1] { streak }),
                new ValueTuple<string, Mod[]>("knife with Dagger Throw", new Mod[2]
                {
                    streak,
                    new Mod(Stat.WeaponThrow, 1f, false)
                    {
                        Form = Form.Flat,
                        Overs = new Subject[1] { Subject.Knives }
                    }
                }),
                new ValueTuple<string, Mod[]>("axe", new Mod[1] { streak })
            };
            for (int c = 0; c < combos.Length; c++)
            {
                ValueTuple<string, Mod[]> combo = combos[c];
                label = combo.Item1;
                Mod[] comboRows = combo.Item2;
                Clear(p);
                Rows(comboRows);
                yield return W(0.4f);
                // "axe" picks the bronze axe; both knife cases use the copper knife.
                ItemDrop.ItemData weapon = Give(p, (label == "axe") ? "AxeBronze" : "KnifeCopper");
                yield return Wield(p, weapon, 4f);
                yield return W(0.4f);
                Face(p, dummy);
                // Cleared so the peak measured below comes from this swing alone.
                Series.Reset();
                p.AddStamina(999f);
                bool started = false;
                int peak = 0;
                // Up to 8 tries with 0.4 s after each refusal, about 3.2 s at most, since an
                // attack can be refused while the weapon is still being drawn.
                for (int i = 0; i < 8 && !started; i++)
                {
                    started = p.StartAttack(dummy, false);
                    if (!started)
                    {
                        yield return W(0.4f);
                    }
                }
                // Samples the stack count every frame for 1.6 s and keeps the highest.
                for (float t = 0f; t < 1.6f; t += Time.deltaTime)
                {
                    peak = Mathf.Max(peak, Series.Stacks);
                    yield return null;
                }
                Ac(started && peak >= 1, string.Format("t2319 combo from a {0} swing at a troll: started {1}, peak {2} (expected 1+)", label, started, peak));
            }
            if (dummy != null)
            {
                ZNetScene.instance.Destroy(dummy.gameObject);
            }
            Clear(p);
            Rows();
            yield return W(0.3f);
            // The current raw board is saved in label so it can be restored after the aura test
            // replaces it.
            label = PassiveTree.Gems.GemPlayer.Raw;
            // A greydwarf 6 units ahead leaves room for the wall placed at 3 units later.
            dummy = RcSpawn("Greydwarf", p.transform.position + fwd * 6f, -fwd);
            yield return W(0.8f);
            if (dummy != null)
            {
                // AI off and 5000 health keep the target still and alive for both aura checks.
                BaseAI baseAI = dummy.GetBaseAI();
                if (baseAI != null)
                {
                    baseAI.enabled = false;
                }
                dummy.SetMaxHealth(5000f);
                dummy.SetHealth(5000f);
            }
            ItemDrop.ItemData club = Give(p, "Club");
            yield return Wield(p, club, 4f);
            // Board capacity 100 and 3000 max eitr give the aura node room on the board and eitr
            // to run on.
            Rows(new Mod(Stat.CapacityFlat, 100f, false)
            {
                Form = Form.Flat,
                Overs = new Subject[1] { Subject.SkillBoard }
            }, new Mod(Stat.MaxEitrFlat, 3000f, false));
            yield return W(0.5f);
            // C# allows no yield inside a try with a catch, so this setup has no waits; an
            // exception becomes a failed check instead of ending the coroutine.
            try
            {
                PassiveTree.Gems.GemPlayer.TestSet(AfBoard(new string[1] { "activate-air-aura" }));
                PassiveTree.Gems.GemPlayer.Invalidate();
                p.GetMaxEitr();
                p.AddEitr(9999f);
                PassiveTree.Gems.GemAuras.SchemeChanged();
                // Held on for both aura checks and cleared before the board is restored.
                PassiveTree.Gems.GemAuras.ForceAir = true;
            }
            catch (Exception ex)
            {
                Ac(false, "t2360 Storm Crown board: " + ex.Message);
            }
            yield return W(0.3f);
            // Looks up the aura node by its def id and prints its state with any Why reasons, or
            // AgNone when it is absent.
            PassiveTree.Gems.Node node = Enumerable.FirstOrDefault(PassiveTree.Gems.GemPlayer.Scheme.Nodes.Values, (PassiveTree.Gems.Node n) => n.Def.Id == "activate-air-aura");
            Line(string.Format("  info t2360 crown node: {0}, max eitr {1:0}", (node == null) ? AgNone : (node.State.ToString() + ((node.Why.Count > 0) ? (" (" + string.Join("; ", node.Why) + ")") : "")), p.GetMaxEitr()));
            int airBolts = PassiveTree.Gems.GemAuras.AirBolts;
            int dealt = PassiveTree.Gems.GemHits.Dealt;
            // With no greydwarf both readings are 0, and the check below fails on its null test.
            float hp = (dummy != null) ? dummy.GetHealth() : 0f;
            yield return W(4f);
            float hpAfter = (dummy != null) ? dummy.GetHealth() : 0f;
            // Passes when at least one new bolt fired and health fell by more than 0.5 over the 4
            // s. The trailing values are printed only for diagnosis.
            Ac(dummy != null && PassiveTree.Gems.GemAuras.AirBolts > airBolts && hpAfter < hp - 0.5f, string.Format("t2360 Storm Crown aloft with a club: bolts {0}, board hits {1}, last {2:0.0}, greydwarf {3:0} -> {4:0} (expected 1+ bolts, less health); last tick {5}, enemies found {6}, next in {7:0.0} s", new object[8]
            {
                PassiveTree.Gems.GemAuras.AirBolts - airBolts,
                PassiveTree.Gems.GemHits.Dealt - dealt,
                PassiveTree.Gems.GemHits.LastDealt?.GetTotalDamage() ?? 0f,
                hp,
                hpAfter,
                PassiveTree.Gems.GemAuras.AirStop,
                PassiveTree.Gems.GemAuras.AirFound,
                PassiveTree.Gems.GemAuras.AirReadyIn
            }));
            GameObject wallPrefab = ZNetScene.instance.GetPrefab("stone_wall_2x1");
            // The wall check runs only if the greydwarf is still alive and the wall prefab exists.
            if (dummy != null && !dummy.IsDead() && wallPrefab != null)
            {
                // The wall sits 3 units ahead and 0.5 up, between the player and the greydwarf at
                // 6 units, so a bolt must still land with line of sight blocked.
                GameObject wall = UnityEngine.Object.Instantiate<GameObject>(wallPrefab, p.transform.position + fwd * 3f + Vector3.up * 0.5f, Quaternion.LookRotation(fwd));
                yield return W(0.4f);
                int airBolts2 = PassiveTree.Gems.GemAuras.AirBolts;
                float hp2 = dummy.GetHealth();
                yield return W(3f);
                Ac(PassiveTree.Gems.GemAuras.AirBolts > airBolts2 && dummy.GetHealth() < hp2 - 0.5f, string.Format("t2360 a wall between the bearer and the enemy: bolts {0}, greydwarf {1:0} -> {2:0} (expected the bolt from the sky)", PassiveTree.Gems.GemAuras.AirBolts - airBolts2, hp2, dummy.GetHealth()));
                if (wall != null)
                {
                    ZNetScene.instance.Destroy(wall);
                }
            }
            PassiveTree.Gems.GemAuras.ForceAir = false;
            // Restores the saved board, or a fresh one if none was saved, then refreshes the
            // player and aura caches.
            PassiveTree.Gems.GemPlayer.TestSet((label != null) ? PassiveTree.Gems.BoardState.Parse(label) : PassiveTree.Gems.BoardState.Fresh());
            PassiveTree.Gems.GemPlayer.Invalidate();
            PassiveTree.Gems.GemAuras.SchemeChanged();
            if (dummy != null)
            {
                ZNetScene.instance.Destroy(dummy.gameObject);
            }
            Clear(p);
            Rows();
            p.SetGodMode(false);
            Line("  combat1116: " + ((acBad == 0) ? "OK" : (acBad + " FAIL(s)")) + "; errors: " + ErrStop());
        }

        private static IEnumerator CorruptAscend1117Step(Player p)
        {
            ErrStart();
            acBad = 0;
            Clear(p);
            Rows();
            yield return ToArena(p);
            Inventory inv = p.GetInventory();
            // Each unique item is paired with the brand that should be allowed on it once it is
            // corrupted.
            foreach (var entry in new (string id, string brand)[2]
            {
                ("PT_Unique_Sword", "PT_BrandFader"),
                ("PT_Unique_MageBody", "PT_BrandFader")
            })
            {
                string id = entry.id;
                string brand = entry.brand;
                ItemDrop.ItemData item = GiveRaw(p, id);
                // One frame passes before the item is inspected.
                yield return null;
                if (item == null)
                {
                    Ac(false, id + ": no item");
                }
                else
                {
                    // Drops the "pt.unid" entry before corrupting; ?. skips items that have no
                    // custom data.
                    item.m_customData?.Remove("pt.unid");
                    ItemCorruption.Set(item);
                    // Affix def ids taken before branding, compared in order afterwards; an item
                    // with no envelope gives an empty list.
                    List<string> before = (PassiveTree.Loot.GearEnvelope.Of(item)?.Affixes ?? new List<PassiveTree.Loot.GearEnvelope.Affix>()).Select((PassiveTree.Loot.GearEnvelope.Affix a) => a.Def).ToList();
                    ItemCorruption.Imp imp = ItemCorruption.ImplicitOf(item);
                    float damage = item.GetDamage().GetTotalDamage();
                    float armour = item.GetArmor(item.m_quality, 1f);
                    Ac(ItemCorruption.Is(item), id + ": corrupted");
                    Ac(PassiveTree.Loot.RuneActions.CanTarget(brand, item), id + ": the brand is offered on the corrupted item");
                    Ac(!PassiveTree.Loot.RuneActions.CanTarget("PT_GreatRuneOfOblivion", item), id + ": other runes are still refused: " + PassiveTree.Loot.RuneActions.WhyNot("PT_GreatRuneOfOblivion", item));
                    // The message shows detail when set, otherwise why.
                    Ac(PassiveTree.Loot.RuneActions.Apply(brand, item, out string why, out string detail, null), id + ": the brand applies through the rune path: " + (detail ?? why));
                    float damageAfter = item.GetDamage().GetTotalDamage();
                    float armourAfter = item.GetArmor(item.m_quality, 1f);
                    // Either number may rise, because a sword has damage while body armour has
                    // armour.
                    Ac(damageAfter > damage || armourAfter > armour, string.Format("{0}: base numbers rise: damage {1:0} -> {2:0}, armour {3:0} -> {4:0}", id, damage, damageAfter, armour, armourAfter));
                    List<string> after = (PassiveTree.Loot.GearEnvelope.Of(item)?.Affixes ?? new List<PassiveTree.Loot.GearEnvelope.Affix>()).Select((PassiveTree.Loot.GearEnvelope.Affix a) => a.Def).ToList();
                    // SequenceEqual needs the same ids in the same order, so branding must neither
                    // add, drop nor reorder affixes.
                    Ac(before.SequenceEqual(after) && Rarity.Of(item) == ItemRarity.Unique, string.Format("{0}: stays unique with its {1} rows", id, before.Count));
                    Ac(ItemCorruption.Is(item) && ItemCorruption.ImplicitOf(item) == imp, string.Format("{0}: stays corrupted, implicit {1}", id, imp));
                    // The same brand offered a second time must be refused; WhyNot supplies the
                    // reason for the log.
                    Ac(!PassiveTree.Loot.RuneActions.CanTarget(brand, item), id + ": a second brand is refused: " + PassiveTree.Loot.RuneActions.WhyNot(brand, item));
                    inv.RemoveItem(item);
                }
            }
            Clear(p);
            Rows();
            Line("  corruptascend1117: " + ((acBad == 0) ? "OK" : (acBad + " FAIL(s)")) + "; errors: " + ErrStop());
        }

        private static IEnumerator CorruptDust1105Step(Player p)
        {
            ErrStart();
            acBad = 0;
            Clear(p);
            yield return W(0.1f);
            // The check expects the tunable to be 0.1.
            float share = Tunables.Of("disenchant.corrupted-share");
            Ac(Mathf.Abs(share - 0.1f) < 0.001f, string.Format("disenchant.corrupted-share = {0}", share));
            ItemRarity[] rarities = new ItemRarity[2]
            {
                ItemRarity.Rare,
                ItemRarity.Unique
            };
            for (int r = 0; r < rarities.Length; r++)
            {
                ItemRarity c = rarities[r];
                ItemDrop.ItemData d = Give(p, "AxeBronze");
                if (d == null)
                {
                    Line("  ? no AxeBronze");
                    // Leaves the loop without testing the remaining rarities; the summary is still
                    // printed.
                    break;
                }
                Rarity.Set(d, c);
                // Reads the returns before corrupting and again after, on the same item, so the
                // two differ only by corruption.
                PassiveTree.Loot.Disenchant.Returns(d, out string cleanDust, out int cleanCount, out int cleanDivine);
                ItemCorruption.Set(d);
                PassiveTree.Loot.Disenchant.Returns(d, out string corruptDust, out int corruptCount, out int corruptDivine);
                // Expected corrupted count: cleanCount times share, rounded, with at least 1. With
                // share 0.1, 12 gives 1.2 and rounds to 1; 3 gives 0.3, rounds to 0 and is raised
                // to 1.
                int want = Mathf.Max(1, Mathf.RoundToInt(cleanCount * share));
                Ac(cleanDust == "PT_AzuriteDust", string.Format("{0} clean: {1} {2}, divine {3}", c, cleanCount, cleanDust, cleanDivine));
                // Corruption must switch the dust type and scale the count while leaving divine
                // returns unchanged.
                Ac(corruptDust == "PT_CorruptedAzuriteDust" && corruptCount == want && corruptDivine == cleanDivine, string.Format("{0} corrupted: {1} {2} (want {3} {4}), divine {5} (want {6})", c, corruptCount, corruptDust, want, "PT_CorruptedAzuriteDust", corruptDivine, cleanDivine));
                Inventory inv = p.GetInventory();
                int got = 0;
                int plain = 0;
                // Totals what the disenchant hands back by prefab name. It passes only if Do
                // returns true, the corrupted total equals the predicted count and no plain
                // azurite appears.
                Ac(PassiveTree.Loot.Disenchant.Do(p, inv, d, delegate(ItemDrop res, int n)
                {
                    if (!(res == null) && n > 0)
                    {
                        if (res.gameObject.name == "PT_CorruptedAzuriteDust")
                        {
                            got += n;
                        }
                        if (res.gameObject.name == "PT_AzuriteDust")
                        {
                            plain += n;
                        }
                    }
                }) && got == corruptCount && plain == 0, string.Format("{0} Do: corrupted {1}, azurite {2}", c, got, plain));
                yield return W(0.05f);
            }
            Clear(p);
            yield return W(0.1f);
            Line("  corruptdust1105: " + ((acBad == 0) ? "OK" : (acBad + " FAIL(s)")) + "; errors: " + ErrStop());
        }

        /// <summary>
        /// Adds to defBad on a failed check and prints a PASS or FAIL line either way.
        /// </summary>
        private static void Def(bool ok, string text)
        {
            if (!ok)
            {
                defBad++;
            }
            Line("  " + (ok ? "PASS " : "FAIL ") + text);
        }

        /// <summary>
        /// Counts every ItemDrop in the scene within r of at. Squared distances avoid a square
        /// root, and a drop exactly at r counts.
        /// </summary>
        private static int DropsNear(Vector3 at, float r)
        {
            int count = 0;
            ItemDrop[] drops = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None);
            foreach (ItemDrop drop in drops)
            {
                if (!(drop == null) && (drop.transform.position - at).sqrMagnitude <= r * r)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Destroys drops within r of at, using the same inclusive test as DropsNear. Ownership is
        /// claimed first, and drops without a valid ZNetView are left in place.
        /// </summary>
        private static void ClearDropsNear(Vector3 at, float r)
        {
            ItemDrop[] drops = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None);
            foreach (ItemDrop drop in drops)
            {
                if (drop == null || !((drop.transform.position - at).sqrMagnitude <= r * r))
                {
                    continue;
                }
                ZNetView view = drop.GetComponent<ZNetView>();
                if (view != null && view.IsValid())
                {
                    view.ClaimOwnership();
                    ZNetScene.instance.Destroy(drop.gameObject);
                }
            }
        }
    }
}
