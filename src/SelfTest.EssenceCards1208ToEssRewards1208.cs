/*
 * Self-test helpers and two coroutine steps. The helpers clear and inspect loot near the player,
 * give or equip items, and turn stacks, lists and count differences into log text. ElDie makes a
 * grave with the NoMap key switched for the test and then restored. ScreenRectOf and DrawnRect
 * turn UI nodes into pixel rects on the screen. Each step follows the same order: ErrStart, reset
 * acBad, Clear, run Ac checks, then write one line. That line reads acBad as the failure count and
 * adds what ErrStop returns. The steps yield Unity waits, so they must run as coroutines.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using PassiveTree.Loot;
using PassiveTree.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        #region Item helpers

        static ItemDrop.ItemData ElTool(Player p, string prefab, PassiveTree.Gear.Slot slot)
        {
            // The return value is read back from the slot, not taken from Give. If the assign
            // fails, the caller sees whatever the slot holds instead.
            var it = Give(p, prefab);
            if (it != null && !PassiveTree.Gear.State.Assign(p, slot, it)) Line("  ! " + prefab + " did not go into " + slot);
            return PassiveTree.Gear.EquipRows.At(p, slot);
        }

        static ItemDrop.ItemData ElPut(Player p, ItemDrop.ItemData it, PassiveTree.Gear.Slot slot)
        {
            // Same as ElTool, but for an item the caller already has in hand.
            if (it != null && !PassiveTree.Gear.State.Assign(p, slot, it)) Line("  ! " + it.m_shared.m_name + " did not go into " + slot);
            return PassiveTree.Gear.EquipRows.At(p, slot);
        }
        #endregion
        #region Self tests
        #endregion

        #region Substep essenceCards1208

        // Every essence and sigil card: its tooltip logged, its span checked, and each shown and shot on its own.
        static IEnumerator EssenceCards1208Step(Player p)
        {
            ErrStart();
            acBad = 0;
            Clear(p);
            yield return W(0.2f);
            // The span loop pairs ids[i] with BossEssences.All[i] for i from 0 to 3. The first
            // four ids and the order of All must therefore line up.
            string[] ids = new[] { "PT_EssenceOfEikthyr", "PT_EssenceOfEikthyr_Smouldering", "PT_EssenceOfEikthyr_Raging", "PT_EssenceOfEikthyr_Undying",
                "PT_EssenceOfKall", "PT_EssenceOfTheReflection_Raging", "PT_EssenceOfFire", "PT_EssenceOfFire_Raging",
                "PT_EssenceOfLightning_Undying", "PT_EssenceOfSpirit_Undying", "PT_SigilOfFire_Raging", "PT_SigilOfSpirit" };
            // A failed Give leaves null in its place. That keeps items aligned with ids, so each
            // screenshot is named after the right id.
            var items = ids.Select(id => Give(p, id)).ToList();
            foreach (var it in items.Where(x => x != null)) Line("  " + it.m_dropPrefab?.name + ": " + it.GetTooltip(-1).Replace("\n", " | "));
            // Each card shows the span its own stage drops at.
            for (int i = 0; i < 4; i++)
            {
                string span = BossEssences.Range(BossEssences.All[i]);
                Ac(BossEssences.ActionText(ids[i]).Contains("(" + span + ")"), ids[i] + " shows its span " + span);
            }
            foreach (string id in new[] { "PT_EssenceOfFire_Raging", "PT_EssenceOfLightning_Undying" })
            {
                // A null action text becomes empty, so the check fails instead of throwing.
                string a = ElementalEssences.ActionText(id) ?? "";
                ElementalEssences.Element el; BossEssences.Stage stage;
                // Parse must succeed, and the stage it yields supplies the span the text must
                // contain.
                Ac(ElementalEssences.Parse(id, out el, out stage) && a.Contains("(" + BossEssences.Range(stage) + ")"), id + " shows its span: " + a);
            }
            yield return W(7f);
            InventoryGui.instance?.Show(null, 1);
            yield return W(1f);
            // Null when there is no InventoryGui, and is passed to SgShow like that.
            var grid = InventoryGui.instance != null ? InventoryGui.instance.m_playerGrid : null;
            var h = new Harmony("pov.selftest.essencecards");
            try
            {
                // SgFreezeTip is registered as a prefix on UITooltip.LateUpdate and reads
                // sgFreeze. If patching throws, the error is logged, sgFreeze stays unset, and the
                // cards are still shown.
                h.Patch(AccessTools.Method(typeof(UITooltip), "LateUpdate"), new HarmonyMethod(typeof(SelfTest), nameof(SgFreezeTip)));
                sgFreeze = true;
            }
            catch (Exception ex) { Line("  ! patch: " + ex.Message); }
            try
            {
                // One card at a time, each shown and shot on its own.
                for (int i = 0; i < items.Count; i++)
                {
                    if (items[i] == null) continue;
                    yield return SgShow(grid, items[i]);
                    yield return Shot("card-" + ids[i], ArenaBumpsMax);
                }
            }
            finally
            {
                // Runs when the loop ends or throws. It clears the flag, closes both tooltips and
                // removes only this Harmony id's patches.
                sgFreeze = false;
                ItemTooltip.HoverClose();
                UITooltip.HideTooltip();
                h.UnpatchSelf();
            }
            InventoryGui.instance?.Hide();
            yield return W(ArenaBumpsMax);
            Clear(p);
            yield return W(0.1f);
            Line("  essencecards1208: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }
        #endregion

        #region Substep essRewards1208

        // Essences and sigils as rewards: the loot API, the level gate, a table entry and the mimic themes.
        static IEnumerator EssRewards1208Step(Player p)
        {
            ErrStart();
            acBad = 0;
            Clear(p);
            yield return W(0.1f);
            // The catalog is loaded before the API's reward types are read.
            LootCatalog.Ensure();
            Ac(Selnotix.Api.Loot.RewardTypes.Contains("essences") && Selnotix.Api.Loot.RewardTypes.Contains("sigils"), "the loot API knows essences and sigils");
            // The fixed seed makes every roll in this step repeat from run to run.
            var rnd = new System.Random(1208);
            foreach (var type in new[] { "essences", "sigils" })
                foreach (int lvl in new[] { 1, 60, 150, 300 })
                {
                    var ctx = new LootDrops.Context { Source = "chest", Level = lvl, Quantity = 1 };
                    var given = new List<string>();
                    int missed = 0;
                    // 400 rolls for each type and level, over eight pairs. A null drop or prefab
                    // counts as missed, and any miss fails the pair.
                    for (int i = 0; i < 400; i++)
                    {
                        var dr = LootExt.OfType(type, ctx, rnd);
                        if (dr?.Prefab == null) { missed++; continue; }
                        given.Add(dr.Prefab.name);
                    }
                    bool allType = given.All(id => type == "essences" ? ElementalEssences.Is(id) : EssenceRewards.IsSigil(id));
                    // No boss essence, and no sigil made from one.
                    bool noBoss = given.All(id => !BossEssences.Is(id) && (!SigilStages.Parse(id, out var e, out _, out _) || !BossEssences.Is(SigilStages.EssenceOf(e))));
                    // The stage comes from the essence parse, then the sigil parse. Ids matching
                    // neither get None, which the gate then rejects.
                    var stages = given.Select(id => ElementalEssences.Parse(id, out _, out var s) ? s : SigilStages.Parse(id, out _, out var ss, out _) ? ss : BossEssences.Stage.None).ToList();
                    // Each stage's starting level must be at or below the rolled level. At level
                    // 1, only stages whose From is 1 or less pass.
                    bool gateOk = stages.All(s => s != BossEssences.Stage.None && BossEssences.From(s) <= lvl);
                    // Kind is the second underscore field. "PT_EssenceOfFire_Raging" gives
                    // EssenceOfFire, and exactly five kinds must appear.
                    int kinds = given.Select(id => id.Split('_')[1]).Distinct().Count();
                    Ac(missed == 0 && allType && noBoss && gateOk && kinds == 5,
                        type + " at level " + lvl + ": " + given.Count + " given, " + kinds + " kinds, stages " + string.Join(" ", stages.GroupBy(s => s).OrderBy(g => g.Key).Select(g => g.Key + "=" + g.Count()).ToArray()) + (given.Count > 0 ? ", e.g. " + given[0] : ""));
                }
            // A whole table: a table entry of type essences gives an essence, twice when stacked.
            var t = new LootCatalog.TableDef { Id = "selftest-essrewards", Events = new[] { "selftest-essrewards" }, Attempts = 1, Chance = 1, QuantityAttempts = false, RarityChance = false };
            // StackMin and StackMax are both 2, so the roll must yield exactly two essence
            // rewards.
            t.Entries.Add(new LootCatalog.EntryDef { Id = "type:essences", Weight = 1, StackMin = 2, StackMax = 2 });
            LootCatalog.Tables.Add(t);
            try
            {
                var rolled = LootDrops.EventRewards("selftest-essrewards", new LootDrops.Context { Source = "chest", Level = 50, Quantity = 1 }, rnd);
                Ac(rolled.Count == 2 && rolled.All(r => r.Prefab != null && ElementalEssences.Is(r.Prefab.name)),
                    "a table entry type:essences x2 gives two essences: " + string.Join(", ", rolled.Select(r => r.Prefab ? r.Prefab.name : null)));
            }
            finally { LootCatalog.Tables.Remove(t); }
            // Mimics: the themes, described.
            var themes = Enumerable.Range(0, 512).Select(i => MimicChests.Variant(i)).Select(v => v.Item1).Distinct().ToList();
            Ac(themes.Contains("essences") && themes.Contains("sigils"), "mimics carry the essences and sigils themes: " + string.Join(", ", themes));
            foreach (var theme in new[] { "essences", "sigils" })
            {
                var s = new ContentRules.Sums();
                // The theme's reward key "x:<theme>" must reach at least 2 in the sums.
                MimicChests.AddRewards(s, theme);
                Ac(s.Get("x:" + theme, 0f) >= 2, "a " + theme + " mimic rolls its theme");
                string d = ContentRules.Describe(new ContentRules.Row { Module = "extra", Form = ContentRules.Form.Added, Reward = theme, Value = 0.05f });
                // The described line must show the reward's display name and never the raw theme
                // key.
                Ac(d.Contains(ContentRules.RewardName(theme)) && !d.Contains(theme), "content extra line: " + d);
            }
            // Same report as the card step: OK when acBad is 0, otherwise the failure count, then
            // the captured errors.
            Line("  essrewards1208: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }
        #endregion
    }
}
