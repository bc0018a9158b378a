/*
 * Runs the equipment system as a single MonoBehaviour added by Start. Each frame Update publishes
 * API change notices, clears all state when there is no local player, calls Switch only when On
 * flips, observes the inventory four times a second and handles the food, potion, arrow and tool
 * shortcuts. LateUpdate then draws the tool bar, the HUD cells and the sheet, building the sheet
 * only while the inventory screen is visible and no Aside handler claims it. The Harmony patches
 * below feed inventory, load and visual events into State, and they return early whenever On is
 * false. Small UI flags are cached in memory and backed by PlayerPrefs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Gear;


// The one non-tree module. Its toggle, shortcuts and the sheet itself live
// down here.
public sealed class Module : MonoBehaviour
{
    /// <summary>
    /// A null entry counts as on for the three *On properties below, so they still work before the
    /// config is bound; Enabled has no such default, and On is false until it is set.
    /// </summary>
    public static ConfigEntry<bool> Enabled, Scenery, ToolBarOnHud, ToolCells, CameraFollowsHover, GuessQuivers;
    public static bool CameraFollowsHoverOn => CameraFollowsHover == null || CameraFollowsHover.Value;
    public static bool ToolCellsOn => ToolCells == null || ToolCells.Value;
    public static bool GuessQuiversOn => GuessQuivers == null || GuessQuivers.Value;
    /// <summary>
    /// Shortcut i in FoodKeys, PotionKeys or ToolKeys acts on food, potion or tool index i.
    /// </summary>
    public static ConfigEntry<KeyboardShortcut>[] FoodKeys, ToolKeys, PotionKeys;
    public static ConfigEntry<KeyboardShortcut> ArrowKey;
    // Optional rows of the sheet, each one flag kept in the player prefs.
    public static bool AmmoRowOpen { get => Row("ammo"); set => Row("ammo", value); }
    public static bool UtilityRowOpen { get => Row("utility"); set => Row("utility", value); }
    public static bool KeyRowOpen { get => Row("keys"); set => Row("keys", value); }
    public static bool Compact { get => Row("compact"); set => Row("compact", value); }
    public static bool CharacterLayer { get => Row("character-layer"); set => Row("character-layer", value); }
    // Which of the character views is showing, kept in the player prefs.
    public static int CharacterTab
    {
        // Both a missing pref and a PlayerPrefs exception give view 2.
        get { try { return PlayerPrefs.GetInt(key + ".character-tab", 2); } catch { return 2; } }
        set { try { PlayerPrefs.SetInt(key + ".character-tab", value); } catch { } }
    }

    const string key = "selnotix.equipment";
    static readonly Dictionary<string, bool> rows = new Dictionary<string, bool>();
    // Read once, written on change.
    static bool Row(string name)
    {
        // The first read of a name fixes its cached value, and a missing pref reads 0, so closed.
        // Later reads never touch PlayerPrefs, for example Row("ammo") reads
        // "selnotix.equipment.row.ammo" just once.
        if (!rows.TryGetValue(name, out bool open))
        {
            try { open = PlayerPrefs.GetInt(key + ".row." + name, 0) == 1; }
            catch { open = false; }
            rows[name] = open;
        }
        return open;
    }

    static void Row(string name, bool open)
    {
        // The cache is written before PlayerPrefs, so a failed save still keeps the new value for
        // this session.
        rows[name] = open;
        try { PlayerPrefs.SetInt(key + ".row." + name, open ? 1 : 0); } catch { }
    }

    /// <summary>
    /// The system runs only with Enabled true, and then only if no foreign mod was found or
    /// Cells.External is set.
    /// </summary>
    public static bool On => Enabled != null && Enabled.Value && (Foreign == null || Cells.External);

    // Another mod that puts its own slots on the inventory keeps the equipment
    // slots; running two equipment systems on one backpack is not offered.
    static bool foreignChecked;
    static readonly string[] foreignMods =
    {
        "ExtraSlots", "AzuExtendedPlayerInventory", "ExtendedPlayerInventory", "equipmentandquickslots", "ComfyQuickSlots",
    };
    static string foreign;
    // The mod-conflict tests' door.
    internal static string TestForeign;
    internal static string ApiOff;
    public static string Foreign
    {
        get
        {
            // Both overrides are checked before the cache, so they take effect even after the scan
            // has been settled.
            if (TestForeign != null) return TestForeign;
            if (ApiOff != null) return ApiOff;
            if (foreignChecked) return foreign;
            try
            {
                foreach (KeyValuePair<string, BepInEx.PluginInfo> pair in BepInEx.Bootstrap.Chainloader.PluginInfos)
                {
                    string name = pair.Value?.Metadata?.Name ?? "";
                    // Each listed fragment is matched as a case-insensitive substring of both the
                    // plugin key and its metadata name; the first plugin that matches wins, and
                    // its name is shown if it has one, otherwise its key.
                    if (!foreignMods.Any(m => pair.Key.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0)) continue;
                    foreign = name.Length > 0 ? name : pair.Key;
                    break;
                }
            }
            catch { }
            // The first chance after the plugin list is final (the scene is loaded).
            if (ZNetScene.instance)
            {
                // Until a scene exists the plugin list is scanned again on every read; after that
                // the result is cached, so the log line below prints once.
                foreignChecked = true;
                if (foreign != null) Log("Equipment system off: " + foreign + " is installed and keeps the equipment slots.");
            }
            return foreign;
        }
    }

    /// <summary>
    /// Asked every frame: while any handler says true, another window holds the inventory screen
    /// and the sheet steps aside.
    /// </summary>
    public static event Func<bool> Aside;
    static bool IsAside()
    {
        if (Aside == null) return false;
        // Invoking a multicast Func directly would return only the last handler's result, so each
        // handler is called in turn and the first true ends the loop.
        foreach (Func<bool> f in Aside.GetInvocationList()) if (f()) return true;
        return false;
    }

    static Module instance;
    Sheet sheet;
    float scanAt;
    /// <summary>
    /// The previous value of On is kept so Switch fires only on a change, not every frame.
    /// </summary>
    bool wasOn;

    public static void Start(GameObject host)
    {
        // A second Start is ignored, so the component is added and the belt registered only once
        // per instance.
        if (instance) return;
        instance = host.AddComponent<Module>();
        EquipmentApi.RegisterBelt("BeltStrength", 3);
    }

    internal static void Log(string text) => Plugin.Log?.LogInfo("[Equipment] " + text);

    internal static void ReportPortrait(bool visual, bool animated) =>
        Log(string.Format("Portrait doll spawned: equipment visual {0}, animator {1}.", visual, animated));

    internal static Sheet CurrentSheet => instance ? instance.sheet : null;
    internal static void CloseSheet()
    {
        if (instance) instance.sheet?.Hide();
    }

    internal static void ShowSkills()
    {
        if (instance) instance.sheet?.ShowSkills(true);
    }

    void Update()
    {
        Player player = Player.m_localPlayer;
        ApiChanges(player);
        if (!player)
        {
            // Without a local player (menu or logout) everything is torn down, and wasOn is reset
            // so the next player triggers Switch(on) again.
            if (sheet != null) { sheet.Dispose(); sheet = null; }
            State.Forget();
            EquipRows.Detach();
            Cells.Forget();
            wasOn = false;
            return;
        }
        bool now = On;
        if (now != wasOn) Switch(player, now);
        // Rows are ticked even while the system is off, unless another mod owns them.
        if (!Cells.External) EquipRows.Tick(player);
        if (!now) return;
        BetterArcheryQuiver.Tick();

        // The unscaled clock keeps the 0.25 s scan running while game time is paused or slowed.
        if (Time.unscaledTime >= scanAt)
        {
            State.Observe(player);
            // While tool cells are toggled off they are emptied on every scan, so a stuck tool
            // moves out once the backpack has room.
            if (!ToolCellsOn) EmptyToolCells(player);
            scanAt = Time.unscaledTime + 0.25f;
        }
        SelfCheck.Tick(this, player);

        if (player.TakeInput())
        {
            // The break lets only the first pressed shortcut in each group act per frame, but the
            // food, potion, arrow and tool groups are checked independently.
            for (int i = 0; i < FoodKeys.Length; i++)
                if (Keys.Pressed(FoodKeys[i].Value)) { State.Eat(player, i); break; }
            // PotionKeys may be unbound and is null-checked, while FoodKeys and ToolKeys are
            // indexed directly.
            if (PotionKeys != null)
                for (int i = 0; i < PotionKeys.Length; i++)
                    if (Keys.Pressed(PotionKeys[i].Value)) { State.Drink(player, i); break; }
            if (ArrowKeyLive(player) && Keys.Pressed(ArrowKey.Value)) State.CycleArrows(player);
            if (ToolCellsOn)
                for (int i = 0; i < ToolKeys.Length; i++)
                    if (Keys.Pressed(ToolKeys[i].Value)) { State.UseTool(player, i); break; }
        }
    }

    // The arrow key does nothing while placing.
    internal static bool ArrowKeyLive(Player p) => p != null && !p.InPlaceMode();

    // Toggling the tool cells off hands the tools back to the backpack; a tool
    // that cannot be moved out stays in its slot, and that is said once.
    internal static void EmptyToolCells(Player p)
    {
        if (!p || Cells.Suspended) return;
        int stuck = 0;
        // The loop steps through the enum from Tool0 to Tool6, so it covers exactly the values
        // that lie between them.
        for (Slot slot = Slot.Tool0; slot <= Slot.Tool6; slot++)
            if (Cells.At(p, slot) != null && !Cells.MoveOut(p, slot)) stuck++;
        if (stuck > 0 && !toolsStuckSaid)
        {
            toolsStuckSaid = true;
            Log("Tool slots off: " + stuck + " tool(s) wait in their slots for room in the backpack.");
        }
        // The flag resets once every tool is out, so a later stuck tool is reported again.
        if (stuck == 0) toolsStuckSaid = false;
    }
    static bool toolsStuckSaid;

    void Switch(Player p, bool on)
    {
        // wasOn is set before either branch, so a failure later in the teardown does not repeat
        // Switch every frame.
        wasOn = on;
        if (on)
        {
            // Another mod owning this mode owns the rows too.
            if (!Cells.External) EquipRows.Attach(p, TradeMechanics.OwnShownRows);
            Log("Equipment system on.");
            return;
        }
        if (sheet != null) { sheet.Dispose(); sheet = null; }
        ToolBar.Hide();
        HudCells.Hide();
        if (!Cells.External) EquipRows.Release(p); // both rows back in the backpack and in the visuals
        InventoryGui gui = InventoryGui.instance;
        if (gui && gui.m_crafting) gui.m_crafting.gameObject.SetActive(true);
        // On is already false here, so AppearancePatch skips its work and the rebuild gives the
        // vanilla look.
        p.SetupVisEquipment(p.m_visEquipment, false);
        UtilitySlots.Refresh(p);
        // Stats and effects are recomputed after the visuals and utility refresh, so they reflect
        // the released rows.
        Progress.Current?.RecomputeStats();
        Effects.Refresh(p);
        Log("Equipment system off: its cells are back in the backpack.");
    }

    void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        // While off, the HUD pieces are hidden every LateUpdate, but the sheet is not touched;
        // Switch has already disposed it.
        if (!On)
        {
            ToolBar.Hide();
            HudCells.Hide();
            return;
        }
        if (player) UtilitySlots.Tick(player); // before the sheet draws
        // Another mod hosting the equipment draws the cells itself: ours and
        // the sheet go away, and the crafting panel comes back.
        if (Selnotix.Api.Equipment.HostedBy != null)
        {
            ToolBar.Hide();
            HudCells.Hide();
            if (sheet != null)
            {
                sheet.Dispose();
                sheet = null;
                InventoryGui hosted = InventoryGui.instance;
                // The crafting panel is reactivated only in the branch where a sheet existed and
                // was disposed.
                if (hosted && hosted.m_crafting) hosted.m_crafting.gameObject.SetActive(true);
            }
            return;
        }
        // The tool bar and HUD cells are ticked before the player check, so they receive a null
        // player when there is none.
        ToolBar.Tick(player);
        HudCells.Tick(player);
        if (!player) { sheet?.Hide(); return; }
        InventoryGui gui = InventoryGui.instance;
        // Another mod replaced the inventory layout and kept no crafting panel:
        // the sheet has no home then.
        if (gui && !gui.m_crafting)
        {
            if (sheet != null) { sheet.Dispose(); sheet = null; }
            // The flag is static, so the missing-panel notice is logged once per run, not once per
            // Module.
            if (!noCraftingSaid)
            {
                noCraftingSaid = true;
                Log("The inventory has no crafting panel (another UI mod replaced it): the equipment window is not drawn.");
            }
            return;
        }
        // The animator's "visible" bool marks the inventory as open; a sheet that is missing or no
        // longer Alive is rebuilt before it is ticked.
        if (gui && gui.m_animator.GetBool("visible") && !IsAside())
        {
            if (sheet == null || !sheet.Alive)
            {
                sheet?.Dispose();
                sheet = new Sheet(gui);
            }
            sheet.Tick(player);
        }
        else
        {
            sheet?.Hide();
        }
    }

    void OnDestroy()
    {
        sheet?.Dispose();
        // Clearing instance allows a later Start to add a fresh component.
        instance = null;
    }

    // The API's change notices.
    int apiRevision = -1, apiCoins = -1, apiLevel = -1, apiPoints = -1;
    static bool noCraftingSaid;
    static float apiNext;

    void ApiChanges(Player p)
    {
        // The equipped set when a slot changed, the purse and the tree
        // progress at four per second.
        if (p)
        {
            // Equipment revisions are compared every frame, so a slot change is marked at once;
            // purse and progress wait for the 0.25 s tick.
            if (State.Revision != apiRevision)
            {
                apiRevision = State.Revision;
                Selnotix.Api.Pov.Mark("equipment");
            }
            if (Time.unscaledTime >= apiNext)
            {
                apiNext = Time.unscaledTime + ApiTick;
                // While off the purse reads 0, so turning the system off marks the purse once.
                int coins = On ? Wallet.Total(p) : 0;
                if (coins != apiCoins) { apiCoins = coins; Selnotix.Api.Pov.Mark("purse"); }
                Progress progress = Progress.Current;
                if (progress != null && (progress.Level != apiLevel || progress.AvailablePoints != apiPoints))
                { apiLevel = progress.Level; apiPoints = progress.AvailablePoints; Selnotix.Api.Pov.Mark("progress"); }
            }
        }
        // The events tick, flush and compat tick run even without a player, so pending notices
        // still go out.
        Selnotix.Api.Events.Tick();
        Selnotix.Api.Pov.Flush();
        PassiveTree.Compat.TalmeVik.Tick();
    }

    const float ApiTick = 0.25f;
}

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
static class InventoryClosedPatch
{
    static void Postfix()
    {
        if (Module.On) Module.CloseSheet();
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.OnInventoryChanged))]
static class AcquiredPatch
{
    static void Postfix(Player __instance)
    {
        // Changes during loading are skipped; LoadedPatch rebuilds the state once loading has
        // finished.
        if (Module.On && __instance == Player.m_localPlayer && !__instance.m_isLoading)
            State.Observe(__instance);
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.Load))]
static class LoadedPatch
{
    static void Postfix(Player __instance)
    {
        if (Module.On && __instance == Player.m_localPlayer)
        {
            // Forgetting first means the state is rebuilt from the loaded inventory alone, not
            // merged with the previous character.
            State.Forget();
            State.Observe(__instance);
        }
    }
}

// While Alt is held and the tool cells are on, the hotbar keys are left to them.
[HarmonyPatch(typeof(Player), nameof(Player.UseHotbarItem))]
static class HotbarWithAlt
{
    /// <summary>
    /// Returning false skips vanilla hotbar use; that happens only when the system and tool cells
    /// are on and either Alt key is held, because &amp;&amp; binds tighter than ||.
    /// </summary>
    static bool Prefix() =>
        !Module.On || !Module.ToolCellsOn || !Input.GetKey(KeyCode.LeftAlt) && !Input.GetKey(KeyCode.RightAlt);
}

public static class Dismantle
{
    public static void Done(Player p, ItemDrop.ItemData item)
    {
        // Only the local player's dismantles count; a message appears only when State.Dismantled
        // returns true.
        if (!Module.On || p == null || p != Player.m_localPlayer || item == null) return;
        if (State.Dismantled(p, item))
            p.Message(MessageHud.MessageType.TopLeft, Words.Get("unlocked") + ": " + Localization.instance.Localize(item.m_shared.m_name));
    }
}

// Valheim rebuilds the visual from its item fields, so ours draws afterwards:
// the postfix names the look from each cell.
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.SetupVisEquipment))]
static class AppearancePatch
{
    static void Postfix(Humanoid __instance, VisEquipment visEq, bool isRagdoll)
    {
        if (!Module.On || __instance != Player.m_localPlayer || isRagdoll || !visEq) return;
        Player p = Player.m_localPlayer;
        Apply(p, visEq, Slot.Helmet, p.m_helmetItem);
        Apply(p, visEq, Slot.Chest, p.m_chestItem);
        Apply(p, visEq, Slot.Legs, p.m_legItem);
        Apply(p, visEq, Slot.Cape, p.m_shoulderItem);
        Apply(p, visEq, Slot.RightHand, p.m_rightItem);
        Apply(p, visEq, Slot.LeftHand, p.m_leftItem);
        Apply(p, visEq, Slot.Belt, p.m_utilityItem);
        Apply(p, visEq, Slot.Trinket, p.m_trinketItem);
        // State.Look returns null to leave the vanilla visual, State.Hidden to clear it, or
        // another item whose look is drawn; here it is applied to the sheathed back items.
        ItemDrop.ItemData back = State.Look(p, p.m_hiddenLeftItem), hand = State.Look(p, p.m_hiddenRightItem);
        if (back == State.Hidden) { back = null; visEq.SetLeftBackItem(0, 0, 0); }
        if (hand == State.Hidden) { hand = null; visEq.SetRightBackItem(0, 0); }
        if (back != null)
            visEq.SetLeftBackItem(State.Prefab(back).GetStableHashCode(), back.m_variant, p.m_hiddenLeftItem.m_quality);
        if (hand != null)
            visEq.SetRightBackItem(State.Prefab(hand).GetStableHashCode(), p.m_hiddenRightItem.m_quality);
    }

    // Hiding removes nothing: the item stays in the backpack and the slot draws nothing
    static void Apply(Player p, VisEquipment vis, Slot slot, ItemDrop.ItemData source)
    {
        ItemDrop.ItemData viaHidden = State.Look(p, source);
        // A null look leaves whatever vanilla drew for this slot.
        if (viaHidden == null) return;
        if (viaHidden == State.Hidden)
        {
            switch (slot)
            {
                case Slot.Helmet:
                    vis.SetHelmetItem(0);
                    break;
                case Slot.Chest:
                    vis.SetChestItem(0);
                    break;
                case Slot.Legs:
                    vis.SetLegItem(0);
                    break;
                case Slot.Cape:
                    vis.SetShoulderItem(0, 0, 0); break;
                case Slot.Belt:
                    vis.SetUtilityItem(0);
                    break;
                case Slot.Trinket:
                    vis.SetTrinketItem("");
                    break;
                // The hands and the quiver are left as they are.
            }
            return;
        }
        // The drawn prefab and variant come from the look item, while quality always comes from
        // the real equipped item, so a cape shows the look's model at the worn cape's quality.
        int hash = State.Prefab(viaHidden).GetStableHashCode();
        switch (slot)
        {
            case Slot.Helmet:
                vis.SetHelmetItem(hash);
                break;
            case Slot.Chest:
                vis.SetChestItem(hash);
                break;
            case Slot.Legs:
                vis.SetLegItem(hash);
                break;
            case Slot.Cape:
                vis.SetShoulderItem(hash, viaHidden.m_variant, source.m_quality);
                break;
            case Slot.RightHand:
                vis.SetRightItem(hash, source.m_quality);
                break;
            case Slot.LeftHand:
                vis.SetLeftItem(hash, viaHidden.m_variant, source.m_quality);
                break;
            case Slot.Belt:
                vis.SetUtilityItem(hash);
                break;
            case Slot.Trinket:
                vis.SetTrinketItem(State.Prefab(viaHidden));
                break;
            case Slot.Quiver: break; // a quiver never draws
        }
    }
}
