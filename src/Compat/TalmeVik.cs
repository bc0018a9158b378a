using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using PassiveTree;
using UnityEngine;
using Selnotix.Api;
using PovEquipment = Selnotix.Api.Equipment;
using Module = PassiveTree.Gear.Module;

namespace PassiveTree.Compat;

// Talking to the two talmeVik.valheim mods. Everything is looked up by
// reflection, so a build that lacks a type or method is a log line rather
// than an exception.
//
//   talmeVik.valheim.api — HUD widgets, custom inventory slots, themed window
//     artwork and a shared window that edits config entries.
//
//   talmeVik.valheim.ui — its own inventory: its backpack height, its cell
//     lookup, its "PoV keeps the rows" and its item tooltip are made to
//     follow ours.
internal static class TalmeVik
{
    /// <summary>
    /// The BepInEx plugin GUID of the API mod; its presence in the chainloader decides whether any
    /// of the API setup runs.
    /// </summary>
    private const string ApiGuid = "talmeVik.valheim.api";
    /// <summary>
    /// The UI mod is checked on its own: its hooks run even when the API is missing or fails to
    /// bind.
    /// </summary>
    private const string UiGuid = "talmeVik.valheim.ui";
    private const string Owner = "prirazo.pathofselnotix";
    private const string ModTitle = "Path of Selnotix";

    /// <summary>
    /// tried makes the setup in Tick run once per session; ready stays false after a HUD failure,
    /// so the sync is never retried.
    /// </summary>
    private static bool tried, ready;
    private static Type hudElements, customSlots, slotDef, slotMode, slotPlace, modSettings;
    private static float nextHud;

    internal const string LockData = "talmevik.locks";

    public static bool Installed => Chainloader.PluginInfos.ContainsKey(ApiGuid);
    private static bool UiInstalled => Chainloader.PluginInfos.ContainsKey(UiGuid);

    // The host of the container window when the UI mod is installed: the
    // grandparent of the container grid, unless that grid is inside our own
    // container.
    internal static RectTransform ContainerHost(InventoryGui gui)
    {
        // Both null checks come first, so a missing inventory window or grid gives null instead of
        // an exception.
        Transform grid = gui?.m_containerGrid?.transform;
        return UiInstalled && grid != null &&
               !grid.IsChildOf(gui.m_container) // OUR grid: not a second host to ourselves
            ? grid.parent?.parent as RectTransform : null;
    }

    // The window's artwork, asked straight from the API's theme; null when
    // the API is missing or the installed version has no such answer.
    internal static Sprite ContainerBackground()
    {
        if (!Installed) return null;
        Type themes = Type.GetType("TalmeVik.API.Themes, TalmeVik-API"),
             part = Type.GetType("TalmeVik.API.ThemePart, TalmeVik-API");
        if (themes == null || part == null) return null;
        try
        {
            // Any reflection failure, a wrong enum name included, ends in null here, the same as a
            // missing API.
            return themes.GetMethod("Sprite", new[] { part })?
                .Invoke(null, new[] { Enum.Parse(part, "Window") }) as Sprite;
        }
        catch { return null; }
    }

    // The UI mod's hooks, each tried on its own so one failure does not
    // stop the others.
    private static void StartUi()
    {
        // Bag cells the UI mod has locked are skipped by our quick stack and sort.
        try { Selnotix.Api.QuickStack.Lock(UiGuid, LockedByTalmeVik); Log("its locked bag cells are kept by our quick stack and sort"); }
        catch (Exception e) { Log("locks: " + e.Message); }

        // Each guard patches one method of the UI mod; a missing or reshaped target makes the
        // guard return quietly without patching.
        try { GuardOwns(); } catch (Exception e) { Log("rows owner: " + e.Message); }
        try { GuardMainRows(); } catch (Exception e) { Log("backpack height: " + e.Message); }
        try { GuardImplicits(); } catch (Exception e) { Log("implicits: " + e.Message); }
        try { BridgeCells(); } catch (Exception e) { Log("cell bridge: " + e.Message); }
    }

    // A cell is locked when the player's custom data lists it.
    internal static bool LockedByTalmeVik(Player p, Vector2i at)
    {
        // No entry, or an empty one, means no cell is locked; the parser is never reached for
        // those.
        if (p == null || p.m_customData == null ||
            !p.m_customData.TryGetValue(LockData, out string raw) || string.IsNullOrEmpty(raw))
            return false;
        // The parsed set is cached for as long as the stored text is unchanged.
        return ParseLocks(raw).Contains(at);
    }

    /// <summary>
    /// Goes with lastRaw: together they cache the last parsed text, so repeated lookups on the same
    /// string skip the split.
    /// </summary>
    private static System.Collections.Generic.HashSet<Vector2i> lastLocks = new();

    internal static System.Collections.Generic.HashSet<Vector2i> ParseLocks(string raw)
    {
        // The cached set is handed back as is; callers must only read it, or the next lookup sees
        // their changes.
        if (raw == lastRaw) return lastLocks;

        var keep = new System.Collections.Generic.HashSet<Vector2i>();
        foreach (string part in raw.Split(','))
        {
            // Each part is "x.y", for example "3.1" is the cell at x 3, y 1; a part with no dot, a
            // leading dot or a non-number is dropped.
            int dot = part.IndexOf('.');
            if (dot > 0 && int.TryParse(part.Substring(0, dot), out int x) &&
                int.TryParse(part.Substring(dot + 1), out int y))
                keep.Add(new Vector2i(x, y));
        }
        // The cache is updated only after a full parse, so the raw text and the set always belong
        // together.
        lastRaw = raw;
        lastLocks = keep;
        return keep;
    }

    // "PoV keeps the rows" follows whether our equipment system is really on
    // and whether our rows are on the local player's inventory.
    private static bool loggedOff, loggedDetached;

    private static void GuardOwns()
    {
        Type pov = AccessTools.TypeByName("SeneaLUI.Mods.PovGear");
        var owns = pov == null ? null : AccessTools.PropertyGetter(pov, "Owns");
        // The return type is checked so the postfix, which takes ref bool, is only attached to a
        // matching getter.
        if (owns == null || owns.ReturnType != typeof(bool)) return;

        new Harmony("prirazo.pathofselnotix.compat.talmevik.owns")
            .Patch(owns, postfix: new HarmonyMethod(typeof(TalmeVik), nameof(OwnsPostfix)));
        Log("its «PoV keeps the rows» follows whether our equipment system is really on");
    }

    internal static void OwnsPostfix(ref bool __result)
    {
        // The postfix only ever turns true into false; it never claims the rows when the UI mod
        // did not.
        if (!__result) return;
        if (!PovEquipment.On)
        {
            __result = false;
            // Each reason is logged once per session, since this getter may be read often.
            if (!loggedOff) { loggedOff = true; Log("our equipment system is off (" + (PovEquipment.TurnedOffFor ?? "setting") + "): it keeps the inventory itself"); }
            return;
        }

        var local = Player.m_localPlayer;
        // With no local player yet, the UI mod's answer stands as long as the equipment system is
        // on.
        if (local != null && !PassiveTree.Gear.EquipRows.Owns(local.GetInventory()))
        { __result = false; if (!loggedDetached) { loggedDetached = true; Log("our equipment rows are not on this inventory: it keeps the inventory itself"); } }
    }

    // Its backpack height is capped at our visible rows while our rows own
    // the inventory and no other host holds our equipment.
    private static void GuardMainRows()
    {
        Type azu = AccessTools.TypeByName("SeneaLUI.Inv.AzuModel");
        var rows = azu == null ? null
            : AccessTools.Method(azu, "MainRows",
                new Type[] { typeof(Inventory) });
        if (rows == null || rows.ReturnType != typeof(int)) return;

        new Harmony("prirazo.pathofselnotix.compat.talmevik.rows")
            .Patch(rows, postfix: new HarmonyMethod(typeof(TalmeVik), nameof(MainRowsPostfix)));
        Log("its backpack height follows our visible rows");
    }

    internal static void MainRowsPostfix(Inventory inv, ref int __result)
    {
        // When another host holds our equipment, or the rows are not ours, the UI mod's own height
        // stands.
        if (inv == null || !PassiveTree.Gear.EquipRows.Owns(inv) || PovEquipment.HostedBy != null) return;
        int rows = PassiveTree.Gear.EquipRows.Visible(inv);
        // Only lowers the height: a smaller answer from the UI mod is kept.
        if (__result > rows) __result = rows;
    }

    // Called repeatedly: the setup runs once, the HUD sync every two
    // seconds while the API is ready.
    public static void Tick()
    {
        if (!tried)
        {
            tried = true;
            ready = Installed && Bind();
            if (ready) Start();
            if (UiInstalled) StartUi();
        }
        // unscaledTime keeps the two second interval running while the game is paused.
        if (!ready || Time.unscaledTime < nextHud) return;
        nextHud = Time.unscaledTime + 2f;
        try { SyncHud(); }
        catch (Exception e) { Log("HUD: " + e.Message); ready = false; }
    }

    private static bool Bind()
    {
        Type T(string n) => Type.GetType("TalmeVik.API." + n + ", TalmeVik-API");
        hudElements = T("HudElements");
        customSlots = T("CustomSlots");
        slotDef = T("SlotDef");
        slotMode = T("SlotMode");
        slotPlace = T("SlotPlace");
        modSettings = T("ModSettings");
        Type api = T("Api");
        bool Has(string f) { try { return api != null && (bool)api.GetMethod("Has").Invoke(null, new object[] { f }); } catch { return false; } }
        // Only the HUD capability decides readiness; slots and settings are checked again in their
        // own steps.
        bool everything = hudElements != null && Has("hud");
        Log($"found TalmeVik API: hud {Has("hud")}, slots {Has("slots")}, settings {Has("settings")}");
        return everything;
    }

    private static void Start()
    {
        // Each step is guarded on its own, so a missing slot API does not stop the settings.
        try { AddSettings(); } catch (Exception e) { Log("settings: " + e.Message); }
        try { AddSlots(); } catch (Exception e) { Log("slots: " + e.Message); }
    }

    // Each HUD piece with a rect is registered once per rect and claimed
    // for the UI mod.
    private static void SyncHud()
    {
        var add = hudElements.GetMethod("Add", new[] { typeof(string), typeof(string), typeof(string), typeof(RectTransform) });
        if (add == null) return;
        foreach (var piece in HudPieces.Pieces())
            if (piece.Rect)
            {
                // The key holds the rect's instance id, so a rect that is rebuilt is registered
                // again under the same piece id.
                string key = piece.Id + "#" + piece.Rect.GetInstanceID();
                if (registeredHud.Contains(key)) continue;
                add.Invoke(null, new object[] { Owner, "pov." + piece.Id, piece.Title, piece.Rect });
                HudPieces.Claim(piece.Id, UiGuid);
                registeredHud.Add(key);
            }
    }

    // Our settings, shown under "Path of Selnotix" in its settings window.
    // Only the config entries are handed over; its window edits them
    // directly, so the values never drift from ours.
    private static void AddSettings()
    {
        if (modSettings == null) return;
        // Chosen by name and five parameters only, matching the five arguments passed below.
        var add = modSettings.GetMethods().FirstOrDefault(m => m.Name == "Add" && m.GetParameters().Length == 5);
        if (add == null) return;
        var items = new List<ConfigEntryBase>
        {
            Module.Enabled, Module.Scenery, Module.ToolBarOnHud, Module.ArrowKey,
            Plugin.QuickStackKey, Plugin.SortBagKey,
        };
        items.AddRange(Module.FoodKeys);
        // PotionKeys is the only list checked for null; the food and tool lists are expected to be
        // set.
        if (Module.PotionKeys != null) items.AddRange(Module.PotionKeys);
        items.AddRange(Module.ToolKeys);
        int shown = 0;
        foreach (var entry in items.Where(e => e != null))
        {
            // A copy for each entry, so each delegate reads its own config entry.
            var e = entry;
            add.Invoke(null, new object[] { Owner, ModTitle, e,
                (Func<string>)(() => e.Definition.Key),
                (Func<string>)(() => e.Description?.Description ?? "") });
            shown++;
        }
        Log($"{shown} settings shown in its settings window");
    }

    // Our extra cells as its linked slots, ordered from 500 on, each
    // showing the item in our cell and visible only while our equipment
    // system is on and the cell is open.
    private static readonly string[] newCells = { "potion.0", "potion.1", "potion.2", "utility.wisp", "utility.wishbone", "belt.lantern", "key.0", "key.1", "key.2", "key.3", "key.4", "key.5", "key.6", "key.7" };

    private static void AddSlots()
    {
        if (customSlots == null || slotDef == null || slotMode == null) return;
        var add = customSlots.GetMethod("Add", new[] { typeof(string), slotDef });
        if (add == null) return;

        // Orders run 500 to 513 for the fourteen cells; a skipped cell does not take a number.
        int order = 500;
        foreach (string cid in newCells)
        {
            var def = PovEquipment.Cell(cid);
            if (def == null) continue;
            object d = Activator.CreateInstance(slotDef, new object[] { "pov." + cid });
            Set(d, "Mode", Enum.Parse(slotMode, "Linked"));
            if (slotPlace != null) Set(d, "Place", Enum.Parse(slotPlace, "Row"));
            Set(d, "Order", order++);
            Set(d, "Title", def.Title);
            Set(d, "Origin", ModTitle);
            // Our own slot art as the icon, when there is one.
            var art = PassiveTree.Gear.SlotArt.Get(def.Slot);
            if (art) Set(d, "Icon", (Sprite)art);
            // A copy of the loop value for the delegates below, which run later on the UI mod's
            // side.
            string id = cid;
            Set(d, "Source", (Func<Player, ItemDrop.ItemData>)(p => PovEquipment.ItemIn(p, id)));
            Set(d, "Accepts", (Func<ItemDrop.ItemData, bool>)(it => PovEquipment.Accepts(id, it)));
            Set(d, "Visible", (Func<bool>)(() => PovEquipment.On && PovEquipment.IsOpen(Player.m_localPlayer, id)));

            add.Invoke(null, new object[] { Owner, d });
        }
        // This counts the whole list, skipped cells included.
        Log($"{newCells.Length} cells added as its linked slots");
    }

    /// <summary>
    /// A property the installed SlotDef lacks is silently left unset.
    /// </summary>
    private static void Set(object target, string property, object value) =>
        target.GetType().GetProperty(property)?.SetValue(target, value);

    // Its cell lookup answers with our cell positions for slots 0 to 62 of
    // an inventory our rows own; anything else keeps its own answer.
    private static string lastRaw;

    private static void BridgeCells()
    {
        Type pov = AccessTools.TypeByName("SeneaLUI.Mods.PovGear");
        var cell = pov == null ? null : AccessTools.Method(pov, "Cell",
            new Type[] { typeof(Inventory), typeof(int) });
        if (cell == null || cell.ReturnType != typeof(Vector2i)) return;

        new Harmony("prirazo.pathofselnotix.compat.talmevik")
            .Patch(cell, postfix: new HarmonyMethod(typeof(TalmeVik), nameof(CellPostfix)));
        Log("its cell lookup now follows our cell positions");
    }

    private static void CellPostfix(Inventory inv, int slot, ref Vector2i __result)
    {
        // The game's slot ids are taken to run 0 to 62 for our cells; anything outside keeps the
        // UI mod's position.
        if (inv == null || !PassiveTree.Gear.EquipRows.Owns(inv) || slot < 0 || slot > 62)
            return; // not ours, or a slot id naming no cell of ours
        __result = PassiveTree.Gear.EquipRows.Pos(inv, (PassiveTree.Gear.Slot)slot);
    }

    // Our implicit lines in its item tooltip: inserted after the rows its
    // own fill added, under a "Base properties" header, skipping any line
    // whose text (tags stripped) is already there.
    private static FieldInfo tipRows, rowLabel, rowValue, rowHead, rowColor;
    private static Type rowType;

    private static void GuardImplicits()
    {
        Type tips = AccessTools.TypeByName("SeneaLUI.Inv.Tips");
        Type tip = AccessTools.TypeByName("SeneaLUI.Components.Tip");
        var pov = tips == null ? null : AccessTools.Method(tips, "PovRows");
        rowType = tip?.GetNestedType("Row", BindingFlags.Public | BindingFlags.NonPublic);
        tipRows = tip?.GetField("Rows");
        rowLabel = rowType?.GetField("Label");
        rowValue = rowType?.GetField("Value");
        rowHead = rowType?.GetField("Head");
        rowColor = rowType?.GetField("LabelColor");

        var parameters = pov?.GetParameters();
        // The full signature is checked, because the prefix and postfix read the tooltip and item
        // by position as __0 and __1.
        if (pov == null || parameters.Length != 2 || parameters[0].ParameterType != tip ||
            parameters[1].ParameterType != typeof(ItemDrop.ItemData) || tipRows == null || rowLabel == null ||
            rowValue == null || rowHead == null) return;

        new Harmony("prirazo.pathofselnotix.compat.talmevik.implicits")
            .Patch(pov, prefix: new HarmonyMethod(typeof(TalmeVik), nameof(PovRowsPrefix)),
                   postfix: new HarmonyMethod(typeof(TalmeVik), nameof(PovRowsPostfix)));
        Log("its item tooltip shows our implicit lines");
    }

    /// <summary>
    /// The row count before the UI mod fills the tooltip; -1 when the rows cannot be read, which
    /// makes the postfix do nothing.
    /// </summary>
    private static void PovRowsPrefix(object __0, out int __state) =>
        __state = ((tipRows.GetValue(__0) as System.Collections.IList)?.Count) ?? -1;

    internal static void PovRowsPostfix(object __0, ItemDrop.ItemData __1, int __state)
    {
        object Row(string label, bool head, Color? i)
        {
            object o = Activator.CreateInstance(rowType);
            rowLabel.SetValue(o, label); rowValue.SetValue(o, "");
            rowHead.SetValue(o, head);
            if (i != null) rowColor?.SetValue(o, i);
            return o;
        }

        try
        {
            // A count smaller than before means the list was rebuilt, so insertion at __state is
            // no longer valid.
            if (__1 == null || __state < 0 || !(tipRows.GetValue(__0) is System.Collections.IList rows) ||
                __state > rows.Count) return;
            var lines = Selnotix.Api.Tooltip.Implicits(__1);
            if (lines.Count == 0) return;

            int at = __state;
            var seen = new System.Collections.Generic.HashSet<string>();
            // Labels are compared with rich-text tags removed, so "<b>Armor</b>" and "Armor" count
            // as the same line.
            foreach (object row in rows)
                if (rowLabel.GetValue(row) is string l)
                    seen.Add(tag.Replace(l, "").Trim());

            bool head = true;
            foreach (var line in lines)
            {
                string name = tag.Replace(line.Name, "").Trim();
                if (name.Length == 0 || seen.Contains(name)) continue;
                if (head)
                {
                    head = false;
                    // The header is added only when a line will actually be shown, and only below
                    // rows that are already there.
                    if (at > 0) rows.Insert(at++, Row(L.Id("ui.item.implicits", "Base properties").ToUpperInvariant(), true, null));
                }
                rows.Insert(at++, Row(name, false,
                    line.Tint == Color.white ? (Color?)null : line.Tint));
            }
        }
        catch (Exception e) { Log("implicit rows: " + e.Message); }
    }

    private static void Log(string text) =>
        Plugin.Log?.LogInfo("[TalmeVik UI] " + text);

    private static readonly System.Collections.Generic.HashSet<string> registeredHud = new();
    private static readonly Regex tag = new Regex("<[^>]+>");
}
