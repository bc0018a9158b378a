/*
 * Caches the results of the inventory screen's recipe check, requirement list and crafting
 * tooltip, and cuts down item-tooltip rebuilds in the grid. A transpiler reroutes three calls
 * inside InventoryGui.UpdateRecipe to the static methods here. Each method compares its arguments,
 * the crafting station and the shared Stamp against the last call and returns the stored result on
 * a match. Stamp is bumped by a postfix on Inventory.Changed, so any inventory change misses every
 * cache at once. Forget expires all caches by time, and Off makes every call go straight through
 * to the game.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;

namespace PassiveTree.UI;

/// <summary>
/// Кэш проверок рецепта, списка ресурсов и тултипов экрана крафта. Результат
/// живёт, пока не изменится инвентарь (<see cref="Stamp"/>), рецепт, станция
/// или аргументы, но не дольше <see cref="MaxAge"/>.
/// </summary>
public static class InventoryFrameCache
{
    /// <summary>
    /// Age limit in unscaled seconds for the recipe check, requirement list and crafting tooltip
    /// caches.
    /// </summary>
    private const float MaxAge = 1f;

    /// <summary>
    /// Shorter age limit for grid item tooltips, so Alt and hover changes still show within a
    /// quarter second.
    /// </summary>
    private const float TipAge = 0.25f;

    /// <summary>
    /// When true, each cached method calls the game directly and stores nothing.
    /// </summary>
    public static bool Off;

    /// <summary>Подсчёты, фактически доехавшие до игрового метода.</summary>
    public static int RealHave, RealSetup, RealTip, RealItemTip;

    /// <summary>
    /// Key and result of the last HaveRequirements call. haveAt starts at -10 so the first call is
    /// always older than MaxAge.
    /// </summary>
    private static Player haveP;
    private static Recipe haveR;
    private static bool haveDisc;
    private static int haveQ = -1, haveN = -1, haveStamp = -1;
    private static CraftingStation haveSt;
    private static bool haveRes;
    private static float haveAt = -10f;

    /// <summary>
    /// Key of the last requirement list the game built. reqPage tracks the per-second page value
    /// computed in Requirements.
    /// </summary>
    private static Recipe reqR;
    private static ItemDrop.ItemData reqItem;
    private static int reqQ = -1, reqN = -1, reqStamp = -1, reqPage = -1;
    private static bool reqAllowed;
    private static Player reqP;
    private static CraftingStation reqSt;
    private static float reqAt = -10f;

    private static ItemDrop.ItemData tipItem;
    private static int tipQ = -1, tipN, tipStamp = -1;
    private static bool tipCraft, tipAppend;
    private static float tipWl, tipAt = -10f;
    private static string tipText;

    private static UITooltip itemTipFor;
    private static ItemDrop.ItemData itemTipItem;
    private static int itemTipStamp = -1;
    private static bool itemTipAlt;
    private static float itemTipAt = -10f;

    /// <summary>
    /// Amount labels that were red when the list was last built during a red phase; Blink recolours
    /// them between rebuilds.
    /// </summary>
    private static readonly List<TMP_Text> blinking = new();

    /// <summary>
    /// Game methods that the UpdateRecipe transpiler looks for; the signatures pin down the exact
    /// overloads.
    /// </summary>
    private static readonly MethodInfo mSetup = AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.SetupRequirementList));
    private static readonly MethodInfo mHave = AccessTools.Method(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) });
    private static readonly MethodInfo mTip = AccessTools.Method(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) });

    /// <summary>
    /// Incremented on every Inventory.Changed; the caches compare it only for equality, so
    /// wrap-around does not matter.
    /// </summary>
    public static int Stamp { get; private set; }

    /// <summary>
    /// Parameters follow the instance method with the Player first, because the rerouted call
    /// leaves the instance as the first stack argument.
    /// </summary>
    public static bool HaveRequirements(Player p, Recipe r, bool discover, int quality, int amount)
    {
        if (Off || p == null || r == null)
        {
            RealHave++;
            return p.HaveRequirements(r, discover, quality, amount);
        }

        var station = p.GetCurrentCraftingStation();
        var now = Time.unscaledTime;

        // The station is part of the key because moving to or away from a station can change the
        // answer while the inventory stays the same.
        if (p == haveP && r == haveR && discover == haveDisc && quality == haveQ && amount == haveN &&
            station == haveSt && Stamp == haveStamp && now - haveAt < MaxAge)
            return haveRes;

        RealHave++;
        haveRes = p.HaveRequirements(r, discover, quality, amount);
        haveP = p;
        haveR = r;
        haveDisc = discover;
        haveQ = quality;
        haveN = amount;
        haveSt = station;
        haveStamp = Stamp;
        haveAt = now;
        return haveRes;
    }

    /// <summary>
    /// Only the timestamps are reset; -10 keeps now - at at least 10 seconds, above both MaxAge and
    /// TipAge, so the next call of each cache misses.
    /// </summary>
    public static void Forget()
    {
        haveAt = -10f;
        reqAt = -10f;
        tipAt = -10f;
        itemTipAt = -10f;
    }

    /// <summary>
    /// Stands in for InventoryGui.SetupRequirementList inside UpdateRecipe. When CraftQueue.Draws
    /// reports true for this gui, nothing is built here.
    /// </summary>
    public static void SetupRequirementList(InventoryGui g, int quality, Player p, bool allowed, int amount)
    {
        if (CraftQueue.Draws(g) && !Off)
            return;

        Requirements(g, quality, p, allowed, amount);
    }

    public static void Requirements(InventoryGui g, int quality, Player p, bool allowed, int amount)
    {
        var recipe = g.m_selectedRecipe.Recipe;
        if (Off || recipe == null || p == null)
        {
            RealSetup++;
            g.SetupRequirementList(quality, p, allowed, amount);
            return;
        }

        var station = p.GetCurrentCraftingStation();
        // When the recipe has more resources than the gui has rows, page becomes the whole
        // fixed-time second, so the key changes and the list is rebuilt at least once per second.
        var page = recipe.m_resources != null && recipe.m_resources.Length > g.m_recipeRequirementList.Length
            ? (int)Time.fixedTime
            : 0;
        var now = Time.unscaledTime;
        // Phase flag that flips about every 0.31 s (sin of time times 10), used to make missing
        // amounts blink.
        var red = Mathf.Sin(Time.time * 10f) > 0f;
        var same = recipe == reqR && g.m_selectedRecipe.ItemData == reqItem && quality == reqQ && amount == reqN &&
                   allowed == reqAllowed && p == reqP && station == reqSt && page == reqPage;

        // Hit cases: a fresh entry under one second old, or a white phase under 1.35 s. Example:
        // built red at t=0, white at 0.4 hits and turns the labels white, red at 1.05 rebuilds,
        // white at 1.1 still hits.
        if (same && Stamp == reqStamp && now - reqAt < MaxAge ||
            same && !red && now - reqAt < 1.35f && Stamp == reqStamp)
        {
            Blink(red);
            return;
        }

        RealSetup++;
        g.SetupRequirementList(quality, p, allowed, amount);
        reqR = recipe;
        reqItem = g.m_selectedRecipe.ItemData;
        reqQ = quality;
        reqN = amount;
        reqAllowed = allowed;
        reqP = p;
        reqSt = station;
        reqPage = page;
        reqStamp = Stamp;
        reqAt = now;
        // The old labels may belong to a different recipe, so the blink list always starts empty
        // after a rebuild.
        blinking.Clear();

        if (!red)
        {
            // A list built in the white phase is aged by one second, so the first hit case fails
            // and the next red phase forces a rebuild that collects the red labels.
            reqAt = now - 1f;
            return;
        }

        // Only rows that are active and show a red amount are kept, so rows the player can pay for
        // never blink.
        foreach (var row in g.m_recipeRequirementList)
        {
            if (row == null || !row.activeSelf)
                continue;

            var amountText = row.transform.Find("res_amount")?.GetComponent<TMP_Text>();
            if (amountText != null && amountText.gameObject.activeSelf && amountText.color == Color.red)
                blinking.Add(amountText);
        }
    }

    /// <summary>
    /// Destroyed labels compare equal to null in Unity and are skipped.
    /// </summary>
    private static void Blink(bool red)
    {
        foreach (var text in blinking)
            if (text != null)
                text.color = red ? Color.red : Color.white;
    }

    public static string GetTooltip(ItemDrop.ItemData item, int quality, bool crafting, float worldLevel, int stackOverride, bool appending)
    {
        var now = Time.unscaledTime;
        if (!Off && item != null && item == tipItem && quality == tipQ && crafting == tipCraft &&
            worldLevel == tipWl && stackOverride == tipN && appending == tipAppend && Stamp == tipStamp &&
            now - tipAt < MaxAge && tipText != null)
            return tipText;

        RealTip++;
        tipText = ItemDrop.ItemData.GetTooltip(item, quality, crafting, worldLevel, stackOverride, appending);
        tipItem = item;
        tipQ = quality;
        tipCraft = crafting;
        tipWl = worldLevel;
        tipN = stackOverride;
        tipAppend = appending;
        tipStamp = Stamp;
        tipAt = now;
        return tipText;
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.Changed))]
    private static class Inventory_Changed
    {
        private static void Postfix()
        {
            Stamp++;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipe))]
    private static class Gui_UpdateRecipe
    {
        /// <summary>
        /// Each call or callvirt to one of the three game methods becomes a plain call to the
        /// same-named static method here. Callvirt must change to call because the targets are
        /// static.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            var hit = 0;

            foreach (var i in code)
            {
                if ((i.opcode == OpCodes.Call || i.opcode == OpCodes.Callvirt)
                    && i.operand is MethodInfo m)
                {
                    var name = m == mSetup ? nameof(SetupRequirementList)
                             : m == mHave  ? nameof(HaveRequirements)
                             : m == mTip   ? nameof(GetTooltip)
                             : null;

                    if (name != null)
                    {
                        i.opcode = OpCodes.Call;
                        i.operand = AccessTools.Method(typeof(InventoryFrameCache), name);
                        hit++;
                    }
                }

                yield return i;
            }

            // Fewer than three swaps means UpdateRecipe no longer contains all three expected
            // calls; the method still runs with whatever was swapped.
            if (hit < 3)
            {
                Plugin.Log?.LogWarning($"[Сумка] UpdateRecipe: подменено вызовов {hit} из 3 - игра поменяла метод");
            }
        }
    }

    /// <summary>
    /// Тултип вещи в сетке не пересобирается, пока тот же тултип показывает
    /// ту же вещь при том же инвентаре и том же Alt, но не дольше <see cref="TipAge"/>.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.CreateItemTooltip))]
    private static class Grid_ItemTooltip
    {
        /// <summary>
        /// Runs before other prefixes, so a cache hit skips them together with the game method.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(ItemDrop.ItemData item, UITooltip tooltip)
        {
            if (Off || tooltip == null || item == null)
            {
                RealItemTip++;
                return true;
            }

            var now = Time.unscaledTime;
            var alt = ItemTooltip.AltHeld;

            // Returning false keeps the text the tooltip already shows; any miss updates the key
            // and lets the game rebuild it.
            if (tooltip == itemTipFor && item == itemTipItem && Stamp == itemTipStamp &&
                alt == itemTipAlt && now - itemTipAt < TipAge)
                return false;

            RealItemTip++;

            itemTipFor = tooltip;
            itemTipItem = item;
            itemTipStamp = Stamp;
            itemTipAlt = alt;
            itemTipAt = now;
            return true;
        }
    }
}
