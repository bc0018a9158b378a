/*
 * Runs as a coroutine that builds four bows differing only in global bonus, local bonus and
 * rarity, reads each one's tooltip damage through DamageProbe, and checks totals and green bonuses
 * against the plain bow. It then equips a sword carrying a character-wide +50% damage affix, and
 * later the rare bow itself, and checks that the plain and rare bow readings do not move. Last it
 * opens the inventory, patches UITooltip.LateUpdate and captures each item's tooltip. One bad
 * counter, passed by reference to every check, decides the final verdict, and the character is
 * cleared at both ends.
 */
using System;
using System.Collections;
using System.Security.Cryptography;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// The plain bow's readings pt and pb are the reference for every later check, so they must
        /// be taken before anything is equipped.
        /// </summary>
        private static IEnumerator Tips1023Step(Player p)
        {
            // A bow's tooltip shows its own base damage whatever global bonuses it carries;
            // only local bonuses add a green bonus.
            ErrStart();
            // Passed by reference to every check and item builder; the summary reports OK only
            // while it stays zero.
            int bad = 0;
            Clear(p);
            Rows(new[] { new Mod(Stat.AttrDexterity, 120f, false) { Form = Form.Flat } });
            yield return W(ArenaBumpsMax);

            // The plain bow has both bonuses at zero and common rarity, and it is the baseline for
            // every comparison below.
            ItemDrop.ItemData plain = jsd(0f, 0f, ItemRarity.Common, ref bad);
            ItemDrop.ItemData magic = jsd(0.08f, 0f, ItemRarity.Magic, ref bad);
            ItemDrop.ItemData rare = jsd(ArenaBumpsMax, 0f, ItemRarity.Rare, ref bad);
            ItemDrop.ItemData local = jsd(0f, 0.25f, ItemRarity.Magic, ref bad); // 25% damage (local)
            yield return W(0.4f);

            // If any bow is missing, one failure is recorded and all probes and captures are
            // skipped, going straight to the cleanup at the end.
            if (plain == null || magic == null || rare == null || local == null)
            {
                jsb(false, "no bows", ref bad);
            }
            else
            {
                // Ask the character to recompute now so the probe reads settled stats.
                Progress.Current?.RecomputeStats();
                yield return W(0.2f);

                string pl = PassiveTree.UI.ItemTooltip.DamageProbe(plain);
                string ma = PassiveTree.UI.ItemTooltip.DamageProbe(magic);
                string ra = PassiveTree.UI.ItemTooltip.DamageProbe(rare);
                string lo = PassiveTree.UI.ItemTooltip.DamageProbe(local);
                Line("  plain: " + pl);
                Line("  magic +8% global: " + ma);
                Line("  rare +30% global: " + ra);
                Line("  local +25% item damage: " + lo);

                (int pt, int pb) = jsc(pl);
                (int mt, int mb) = jsc(ma);
                (int rt, int rb) = jsc(ra);
                (int lt, int lb) = jsc(lo);

                // The pt > 0 term keeps three zero readings from passing as equal.
                jsb(pt > 0 && mt == pt && rt == pt,
                    $"global affixes leave the bow's own total as it is: {pt} / {mt} / {rt} (expected equal)", ref bad);
                jsb(pb == 0 && mb == 0 && rb == 0,
                    $"global affixes add no green bonus to a bow's tooltip: {pb} / {mb} / {rb} (expected none)", ref bad);
                // The local bow must keep the plain total and show a green bonus within 2 of a
                // quarter of it: with pt = 40 the target is 10, so any lb from 8 to 12 passes.
                jsb(lt == pt && Mathf.Abs(lb - pt * 0.25f) <= 2f,
                    $"local +25% item damage: the base {lt} as the plain bow's {pt}, green +{lb} (expected ~{Mathf.RoundToInt(pt * 0.25f)})", ref bad);

                // A sword with a +50% damage affix in hand must leave the plain bow's tooltip as it is.
                ItemDrop.ItemData sword = GiveRaw(p, "SwordIron");
                if (sword != null)
                {
                    var env = new PassiveTree.Loot.GearEnvelope
                    {
                        Guid = Guid.NewGuid().ToString("N"), Origin = "selftest", ItemLevel = 60,
                        Affixes =
                        {
                            new PassiveTree.Loot.GearEnvelope.Affix
                            {
                                Def = "tree.damagepct.w", Tier = "T5",
                                Place = PassiveTree.Loot.LootCatalog.Place.Prefix,
                                Target = PassiveTree.Loot.LootCatalog.Target.Character,
                                Mods = { new PassiveTree.Loot.GearEnvelope.RawMod
                                { Stat = (byte)Stat.DamagePct, Form = (byte)Form.Inc, Value = 0.5f, Rolled = 50f } },
                            },
                        },
                    };
                    // The envelope is written and the rarity set before equipping, so the sword
                    // already carries its affix when stats are recomputed.
                    env.Write(sword);
                    Rarity.Set(sword, ItemRarity.Magic);
                    ItemAffixes.Invalidate(sword);
                    p.EquipItem(sword, true);
                    yield return W(0.6f);
                    Progress.Current?.RecomputeStats();
                    yield return W(ArenaBumpsMax);
                    (int st, int sb) = jsc(PassiveTree.UI.ItemTooltip.DamageProbe(plain));
                    // The plain bow is not equipped here, so its total must equal pt exactly,
                    // while its green bonus may drift by 1 from pb.
                    jsb(st == pt && Mathf.Abs(sb - pb) <= 1,
                        $"with a +50% damage sword in hand, the plain bow: {st} +{sb} (expected {pt} +{pb}: the bow takes the sword off)", ref bad);
                    // Unequipping empties the hands again before the rare bow is worn.
                    p.UnequipItem(sword, false);
                    yield return W(0.4f);
                }

                // Wearing the rare bow leaves its tooltip as it was unworn.
                p.EquipItem(rare, true);
                yield return W(0.6f);
                Progress.Current?.RecomputeStats();
                yield return W(ArenaBumpsMax);
                (int wt, int wb) = jsc(PassiveTree.UI.ItemTooltip.DamageProbe(rare));
                // Compared with rt and rb from the unworn probe: the total must match exactly and
                // the green bonus within 1.
                jsb(wt == rt && Mathf.Abs(wb - rb) <= 1,
                    $"rare bow worn: {wt} +{wb}, unworn {rt} +{rb} (expected the same)", ref bad);

                // Taken off so the inventory capture shows it unworn, like the other items.
                p.UnequipItem(rare, false);
                yield return W(0.4f);

                // Show each item's tooltip in the inventory and capture it.
                Progress.Current?.RecomputeStats();
                InventoryGui.instance?.Show(null, 1);
                // Polls in 0.2 steps up to 4, about twenty passes, until the inventory is visible
                // and its player grid has elements; on timeout it carries on.
                for (float t = 0; t < 4f && (!InventoryGui.IsVisible() || InventoryGui.instance.m_playerGrid == null
                    || InventoryGui.instance.m_playerGrid.m_elements.Count == 0); t += 0.2f)
                    yield return W(0.2f);
                yield return W(0.6f);

                var grid = InventoryGui.instance.m_playerGrid;
                // The instance id is unique to this test, so UnpatchSelf in the finally block
                // removes only this prefix.
                var hg = new Harmony("pov.selftest.tips1023");
                try
                {
                    hg.Patch(AccessTools.Method(typeof(UITooltip), "LateUpdate"),
                        prefix: new HarmonyMethod(typeof(SelfTest), nameof(SgFreezeTip)));
                    // Raised only after Patch returns; if patching throws, the message is logged
                    // and the captures go ahead with the flag down.
                    sgFreeze = true;
                }
                catch (Exception e) { Line("  ! patch: " + e.Message); }

                try
                {
                    ItemDrop.ItemData wpn = jse("SwordIron", Stat.DamagePct, 0.4f, ref bad);
                    ItemDrop.ItemData head = jse("HelmetBronze", Stat.ArmorPct, 0.5f, ref bad);
                    yield return W(0.5f);

                    (ItemDrop.ItemData, string)[] cases = new (ItemDrop.ItemData, string)[]
                    {
                        (magic, "magic"), (rare, "rare"), (local, "local"),
                        (wpn, "sword-local40"), (head, "helmet-local50"),
                    };
                    foreach (var (it, label) in cases)
                    {
                        // Items that came back null are skipped rather than captured.
                        if (it == null) continue;
                        // Hiding first matters because the retry loop below stops as soon as a
                        // tooltip is active, and a leftover one from the previous item would end
                        // it at once.
                        UITooltip.HideTooltip();
                        yield return W(0.2f);
                        // Up to three show attempts per item.
                        for (int t = 0; t < 3 && (!UITooltip.m_tooltip || !UITooltip.m_tooltip.activeInHierarchy); t++)
                            yield return SgShow(grid, it);
                        // Each capture is named after its label, e.g. tips1023-rare.
                        yield return Shot("tips1023-" + label, 0.4f);
                    }
                }
                finally
                {
                    // The finally block runs whether the loop finishes or throws, so the flag
                    // drops and the patch is removed either way.
                    sgFreeze = false;
                    UITooltip.HideTooltip();
                    hg.UnpatchSelf();
                }

                InventoryGui.instance?.Hide();
                yield return W(ArenaBumpsMax);
            }

            Clear(p);
            // Passes an empty set in place of the flat 120 dexterity row given at the start.
            Rows(Array.Empty<Mod>());
            // With bad at 2 this reads "tips1023: 2 problem(s)".
            Line("  tips1023: " + (bad == 0 ? "OK" : bad.ToString() + " problem(s)"));
            // Pairs with the ErrStart call at the top of the method.
            Line("  errors: " + ErrStop());
        }
    }
}
