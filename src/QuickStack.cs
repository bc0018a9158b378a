namespace PassiveTree;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

public static class QuickStack {
  static Button? stackButton;
  static Button? sortButton;
  static UITooltip? stackTip;
  static UITooltip? sortTip;

  static bool Has => Progress.Current?.Stats?.Has(Stat.TidyPack) == true;

  static Button Clone(InventoryGui gui, RectTransform box, string name, string letter, int side,
                      out UITooltip tip, UnityEngine.Events.UnityAction act) {
    var go = UnityEngine.Object.Instantiate(gui.m_stackAllButton.gameObject, box);
    go.name = name;
    // For example, a box 90 wide gives (90 - 6) / 2 = 42, which is two buttons with 6 units
    // between them. The size is clamped to 28–42.
    float s = Mathf.Clamp((box.rect.width - 6) / 2, 28, 42);
    var rt = go.GetComponent<RectTransform>();
    rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0);
    rt.pivot = new Vector2(0.5f, 1);
    rt.sizeDelta = new Vector2(s, s);
    // side is -1 or 1, which places the buttons left and right of centre with a 6-unit gap.
    rt.anchoredPosition = new Vector2(side * (s / 2 + 3), -6);
    var b = go.GetComponent<Button>();
    // The clone would otherwise keep the original stack-all button's listeners, so the event is
    // replaced.
    b.onClick = new Button.ButtonClickedEvent();
    b.onClick.AddListener(act);
    foreach (var txt in go.GetComponentsInChildren<TMPro.TMP_Text>(true)) {
      txt.text = letter;
      txt.enableAutoSizing = false;
      txt.fontSize = Mathf.Round(s * 0.5f);
      txt.rectTransform.anchorMin = Vector2.zero;
      txt.rectTransform.anchorMax = Vector2.one;
      txt.rectTransform.offsetMin = txt.rectTransform.offsetMax = Vector2.zero;
      txt.alignment = TMPro.TextAlignmentOptions.Center;
    }
    // hover tip: the game's own tooltip, with the key appended once it is known
    tip = go.GetComponent<UITooltip>() ?? go.AddComponent<UITooltip>();
    var craft = gui.m_craftButton != null ? gui.m_craftButton.GetComponent<UITooltip>() : null;
    if (craft != null && tip.m_tooltipPrefab == null) tip.m_tooltipPrefab = craft.m_tooltipPrefab;
    // The buttons start hidden. Gui_Update shows them only while the pane is open and the stat is
    // held.
    go.SetActive(false);
    return b;
  }

  static void Make(InventoryGui gui) {
    if (stackButton != null) return;
    if (gui?.m_stackAllButton == null || gui.m_weight == null) return;
    var box = gui.m_weight.transform.parent as RectTransform;
    if (box == null) return;
    stackButton = Clone(gui, box, "PT_QuickStack", L.Id("ui.quickstack.letter", "Q"), -1, out stackTip,
        () => { var p = Player.m_localPlayer; if (p != null) Run(p); });
    sortButton = Clone(gui, box, "PT_SortBag", L.Id("ui.sortbag.letter", "S"), 1, out sortTip,
        () => { var p = Player.m_localPlayer; if (p != null) Sort(p); });
  }

  static string Tip(string name, ConfigEntry<KeyboardShortcut>? key) {
    var k = key != null ? UI.SettingsWindow.KeyName(key.Value) : "";
    return string.IsNullOrEmpty(k) ? name : $"{name} [{k}]";
  }

  static List<ConfigEntry<KeyboardShortcut>>? foreignKeys;
  // the soft-off setting another mod may offer ("DisableAllNewHotkeys"), if it does
  static ConfigEntryBase? foreignKeysOff;

  static void LookForeignKeys() {
    foreignKeys = [];
    var cls = AccessTools.TypeByName("QuickStackStore.QSSConfig");
    if (cls == null) return;
    foreach (var nested in cls.GetNestedTypes(AccessTools.all))
      foreach (var f in nested.GetFields(AccessTools.all)) {
        if (!f.IsStatic) continue;
        if (f.FieldType == typeof(ConfigEntry<KeyboardShortcut>)
            && f.Name.EndsWith("Keybind", StringComparison.Ordinal)
            && f.GetValue(null) is ConfigEntry<KeyboardShortcut> k) foreignKeys.Add(k);
        else if (f.Name == "OverrideKeybindBehavior"
            && f.GetValue(null) is ConfigEntryBase off) foreignKeysOff = off;
      }
    Plugin.Log?.LogInfo($"[QuickStack] another inventory mod's hotkeys found: {foreignKeys.Count}");
  }

  // is this chord the same one another inventory mod answers to? If so, ours
  // waits, so no key sets off both
  internal static bool KeyTaken(ConfigEntry<KeyboardShortcut> mine) {
    // A null list means the other mod was never looked for, so the search runs once. An empty list
    // means it was looked for and found nothing, so later calls return at once.
    if (foreignKeys == null || foreignKeys.Count == 0) {
      if (foreignKeys != null) return false;
      LookForeignKeys();
      if (foreignKeys.Count == 0) return false;
    }
    // that mod switched its own hotkeys off: nothing of its answers to any chord
    if (foreignKeysOff?.BoxedValue != null &&
        foreignKeysOff.BoxedValue.ToString() == "DisableAllNewHotkeys") return false;
    foreach (var k in foreignKeys!)
      if (k != null && k.Value.Equals(mine.Value)) return true;
    return false;
  }

  // other inventory add-ons keep their own pockets: off-limits for this mod too
  static bool esLooked;
  static MethodInfo? esItemInSlot, esPosIsSlot;

  static void LookExtraSlots() {
    if (esLooked) return;
    esLooked = true;
    var cls = AccessTools.TypeByName("ExtraSlots.API");
    if (cls == null) return;
    esItemInSlot = AccessTools.Method(cls, "IsItemInSlot");
    esPosIsSlot = AccessTools.Method(cls, "IsGridPositionASlot");
  }

  static bool Call(MethodInfo? m, object arg) {
    if (m == null) return false;
    try {
      // A missing method, a throw, or a result that isn't a bool all count as false, so the other
      // mod being absent or changed never blocks sorting or stacking.
      return m.Invoke(null, [arg]) is bool b && b;
    } catch { return false; }
  }

  static bool InForeignSlot(ItemDrop.ItemData it) {
    LookExtraSlots();
    return Gear.Cells.Holds(Player.m_localPlayer, it) || Call(esItemInSlot, it);
  }

  static bool ForeignCell(Vector2i at) {
    LookExtraSlots();
    return Gear.EquipRows.IsCell(Player.m_localPlayer, at) || Call(esPosIsSlot, at);
  }

  static bool Locked(Player p, Vector2i at) => Selnotix.Api.QuickStack.IsLocked(p, at);

  static List<ItemDrop.ItemData> Movable(Player p) {
    var pockets = new HashSet<ItemDrop.ItemData>(CraftPathfinder.ExtraSlotsItems("GetFoodSlotsItems"));
    foreach (var it in CraftPathfinder.ExtraSlotsItems("GetQuickSlotsItems")) pockets.Add(it);
    var list = new List<ItemDrop.ItemData>();
    foreach (var it in p.GetInventory().m_inventory)
      if (it != null && it.m_gridPos.y != 0 && !it.m_equipped && !pockets.Contains(it)
          && !InForeignSlot(it) && !Locked(p, it.m_gridPos)) list.Add(it);
    return list;
  }

  static readonly HashSet<Container> asked = [];
  static readonly List<Container> near = [];

  static void Run(Player p) {
    // Chests destroyed since the last request are dropped so the set does not keep dead objects.
    asked.RemoveWhere(c => c == null);
    moved = 0;
    chests = 0;
    float range = Mathf.Max(1, Plugin.QuickStackRange?.Value ?? 10);
    long pid = Game.instance.GetPlayerProfile().GetPlayerID();
    var items = Movable(p);
    if (items.Count == 0) {
      p.Message(MessageHud.MessageType.Center, L.Id("ui.quickstack.nothing", "Nothing to stack"));
      return;
    }
    int put = 0;
    foreach (var c in Registry.Near(Registry.Chests, near, p.transform.position, range)) {
      if (c == null || c.m_nview == null || !c.m_nview.IsValid() || c.GetInventory() == null) continue;
      if (c.GetComponent<TombStone>() != null || c.GetComponentInParent<Player>() != null) continue;
      var piece = c.GetComponentInParent<Piece>();
      if (piece == null || !piece.IsPlacedByPlayer()) continue;
      // The registry lookup is followed by an exact distance check, so nothing past the configured
      // range is used. The range is never below 1.
      if (Vector3.Distance(c.transform.position, p.transform.position) > range) continue;
      if (!c.CheckAccess(pid)) continue;
      if (c.m_checkGuardStone && !PrivateArea.CheckAccess(c.transform.position, 0f, false, false)) continue;
      // A chest in use by someone else is skipped, but the one this player has open is still
      // stacked into.
      if (c.IsInUse() && c != InventoryGui.instance?.m_currentContainer) continue;
      // a Runic anvil takes the stack through its own routine
      if (RunicCraft.Anvil.Is(c)) {
        int into = RunicCraft.Anvil.StackNear(c, p, items);
        if (into > 0) { put++; Tally(into, c); }
        continue;
      }
      bool runes = RuneChest.Is(c);
      bool any = false;
      foreach (var it in items)
        if (runes && RuneChest.Currency(it) || c.GetInventory().ContainsItemByName(it.m_shared.m_name)) { any = true; break; }
      if (!any) continue;
      // The chest is recorded before StackAll, because the answer comes back through
      // RPC_StackResponse and is matched against this set.
      asked.Add(c);
      c.StackAll();
      put++;
    }
    // The message shows only when no chest was asked and no anvil took anything. Success is
    // reported later by Tally as the answers arrive.
    if (put == 0) p.Message(MessageHud.MessageType.Center, L.Id("ui.quickstack.none", "No chest nearby holds these items"));
  }

  // runes moved through the chest's own cell (hand-over path)
  static void RuneStack(Container c, bool own) {
    var p = Player.m_localPlayer;
    if (p == null) return;
    int put = RuneChest.StackFrom(c, own ? Movable(p) : StackableFromBag(p), true);
    // its own stack summarises the grant as one line, through the tally
    if (own) Tally(put, c);
    // the carrying inventory's stack makes its own effect: this feedback is for
    // a stack from the bag, where there is no summary to speak of
    else if (put > 0)
      InventoryGui.instance?.m_moveItemEffects?.Create(c.transform.position, Quaternion.identity, null, 1f);
  }

  // the game's stack adds no count to its own message, so this one line adds
  // up the items and chests of a quick-stack
  static int moved, chests;

  static void Tally(int put, Container? chest) {
    if (chest != null)
      Plugin.Log?.LogInfo($"[QuickStack] {Utils.GetPrefabName(chest.gameObject)}: {put} items into the ledger and its working cell");
    // Counts add up across a run, and Run resets them to zero, so each answer grows one running
    // total in a single message. A call with zero items still refreshes the message without
    // counting a chest.
    if (put > 0) { moved += put; chests++; }
    if (moved > 0) Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
      string.Format(L.Id("ui.quickstack.done", "Stacked {0} items into {1} chests"), moved, chests));
  }

  // bag items that are neither worn nor kept in another mod's slot
  internal static List<ItemDrop.ItemData> StackableFromBag(Player p) {
    var list = new List<ItemDrop.ItemData>();
    if (p == null) return list;
    foreach (var it in p.GetInventory().m_inventory)
      if (it != null && !it.m_equipped && !InForeignSlot(it)) list.Add(it);
    return list;
  }

  static int Count(Inventory inv) {
    int n = 0;
    foreach (var it in inv.m_inventory) if (it != null) n += it.m_stack;
    return n;
  }

  // weapons first, then shields, ammo, torches and tools, armour, consumables,
  // materials, trophies, and whatever else at the bottom
  static int KindOrder(ItemDrop.ItemData.ItemType t) => t switch {
    ItemDrop.ItemData.ItemType.OneHandedWeapon or ItemDrop.ItemData.ItemType.Bow or
      ItemDrop.ItemData.ItemType.TwoHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft => 0,
    ItemDrop.ItemData.ItemType.Shield => 1,
    ItemDrop.ItemData.ItemType.Ammo or ItemDrop.ItemData.ItemType.AmmoNonEquipable => 2,
    ItemDrop.ItemData.ItemType.Torch or ItemDrop.ItemData.ItemType.Tool => 3,
    ItemDrop.ItemData.ItemType.Helmet or ItemDrop.ItemData.ItemType.Chest or
      ItemDrop.ItemData.ItemType.Legs or ItemDrop.ItemData.ItemType.Hands or
      ItemDrop.ItemData.ItemType.Shoulder or ItemDrop.ItemData.ItemType.Utility or
      ItemDrop.ItemData.ItemType.Trinket => 4,
    ItemDrop.ItemData.ItemType.Consumable => 5,
    ItemDrop.ItemData.ItemType.Material => 6,
    ItemDrop.ItemData.ItemType.Trophy => 7,
    _ => 8,
  };

  static bool SameData(ItemDrop.ItemData a, ItemDrop.ItemData b) => StackRules.SameData(a, b);

  // stacks merge when name, quality, world level (unless loose), variant and data agree
  static bool Stackable(ItemDrop.ItemData a, ItemDrop.ItemData b)
    => a.m_shared.m_maxStackSize > 1 && a.m_shared.m_name == b.m_shared.m_name
       && a.m_quality == b.m_quality && (a.m_worldLevel == b.m_worldLevel || StackRules.Loose(a))
       && a.m_variant == b.m_variant && SameData(a, b);

  static void Sort(Player p) {
    var inv = p.GetInventory();
    if (inv == null) return;
    var movable = Movable(p);
    if (movable.Count == 0) return;
    var held = new HashSet<Vector2i>();
    // Cells of every item not being sorted stay occupied, so no sorted item is laid over them.
    foreach (var it in inv.m_inventory) if (!movable.Contains(it)) held.Add(it.m_gridPos);
    var slots = new List<Vector2i>();
    // Rows start at 1, so the hotbar row is never a target.
    for (int y = 1; y < inv.GetHeight(); y++)
      for (int x = 0; x < inv.GetWidth(); x++) {
        var pos = new Vector2i(x, y);
        if (!held.Contains(pos) && !ForeignCell(pos) && !Locked(p, pos)) slots.Add(pos);
      }
    // merge compatible stacks before laying out
    var merged = new List<ItemDrop.ItemData>();
    foreach (var it in movable) {
      foreach (var m in merged) {
        // Merging fills earlier stacks up to the maximum. For example, 30 and 40 with a maximum of
        // 50 become 50 and 20, and a stack that drops to 0 is removed from the inventory.
        if (it.m_stack <= 0) break;
        if (!Stackable(m, it) || m.m_stack >= m.m_shared.m_maxStackSize) continue;
        int o = Mathf.Min(it.m_stack, m.m_shared.m_maxStackSize - m.m_stack);
        m.m_stack += o;
        it.m_stack -= o;
      }
      if (it.m_stack > 0) merged.Add(it);
      else inv.m_inventory.Remove(it);
    }
    // kind first, then the localized name, then quality and stack size, largest first
    var order = merged
      .OrderBy(it => KindOrder(it.m_shared.m_itemType))
      .ThenBy(it => Localization.instance != null ? Localization.instance.Localize(it.m_shared.m_name) : it.m_shared.m_name)
      .ThenByDescending(it => it.m_quality)
      .ThenByDescending(it => it.m_stack)
      .ToList();
    // When there are fewer free cells than stacks, nothing is laid out. The merges above still
    // stand.
    if (order.Count > slots.Count) return; // inventory too full to sort safely
    for (int i = 0; i < order.Count; i++) order[i].m_gridPos = slots[i];
    inv.Changed();
    InventoryGui.instance?.m_moveItemEffects?.Create(p.transform.position, Quaternion.identity, null, 1f);
  }

  [HarmonyPatch(typeof(InventoryGui), "Awake")]
  static class Gui_Awake {
    static void Postfix(InventoryGui __instance) {
      // A new InventoryGui brings new children, so old references are dropped and the buttons are
      // cloned again into it.
      sortButton = null; stackButton = null; // prefab children die with the instance
      Make(__instance);
    }
  }

  [HarmonyPatch(typeof(InventoryGui), "Update")]
  static class Gui_Update {
    static float tipsNext;
    static void Postfix(InventoryGui __instance) {
      if (stackButton == null) {
        Make(__instance);
        if (stackButton == null) return;
      }
      // the buttons need the pane itself to be open
      // a neighbour hosts the buttons: ours hide, the work they do is their owner's
      bool show = Has && InventoryGui.IsVisible() && Selnotix.Api.QuickStack.ButtonsHostedBy == null;
      if (stackButton!.gameObject.activeSelf != show) {
        stackButton.gameObject.SetActive(show);
        sortButton!.gameObject.SetActive(show);
        tipsNext = 0; // refresh the tips at once
      }
      // refresh the key chords once a second while the buttons show, so a
      // chord changed in the meantime shows
      if (show && Time.unscaledTime >= tipsNext) {
        tipsNext = Time.unscaledTime + 1f;
        stackTip!.m_text = Tip(L.Id("ui.quickstack.button", "Stack nearby"), Plugin.QuickStackKey);
        sortTip!.m_text = Tip(L.Id("ui.sortbag.button", "Sort"), Plugin.SortBagKey);
      }
    }
  }

  [HarmonyPatch(typeof(Player), "Update")]
  static class Keys {
    static void Postfix(Player __instance) {
      if (__instance != Player.m_localPlayer || !Has || __instance.IsDead() || !Plugin.KeysFree()) return;
      // not while the tree window or the map is open, nor while placing a piece
      if (UI.TreeWindow.IsOpen || Minimap.IsOpen() || __instance.InPlaceMode()) return;
      // a chord another inventory mod answers to is left to that mod
      if (Plugin.Pressed(Plugin.QuickStackKey) && !KeyTaken(Plugin.QuickStackKey)) { Run(__instance); }
      else if (Plugin.Pressed(Plugin.SortBagKey) && !KeyTaken(Plugin.SortBagKey)) { Sort(__instance); }
    }
  }

  // set while a granted stack this mod asked for is being carried out
  static bool ours;

  // the chest answers a stack request: a runes chest moves its items itself;
  // any other chest is claimed before the transfer and saved after it, with a
  // finalizer so the watch ends on every path out
  [HarmonyPatch(typeof(Container), "RPC_StackResponse")]
  static class Response {
    /// <summary>
    /// Every answer is checked against the set of chests this mod asked, and removing the entry
    /// here leaves __state true only for this mod's own requests. A stale entry can't mark a later
    /// unrelated stack as ours.
    /// </summary>
    static bool Prefix(Container __instance, bool granted, out bool __state) {
      __state = asked.Remove(__instance);
      var nv = __instance != null ? __instance.m_nview : null;
      if (RuneChest.Is(__instance)) {
        stackChest = null;
        if (Player.m_localPlayer == null) return false;
        if (!granted) {
          Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_inuse");
          return false;
        }
        // stack now if this client owns the chest, else wait up to a second for it
        if (nv != null && nv.IsValid() && nv.IsOwner()) RuneStack(__instance, __state);
        else {
          runeWaits.Add((__instance, __state, Time.time + 1f));
          Plugin.Log?.LogInfo($"[QuickStack] {Utils.GetPrefabName(__instance.gameObject)}: stack granted before the hand-over arrived - waiting for the chest's ledger");
        }
        return false;
      }
      // ours is set only for a granted request this mod made. The StackAll patch uses it to tell
      // this mod's own stacks from the game's and other mods'.
      if (__state && granted) ours = true;
      // same for ordinary chests: claim before moving, so the receive reaches here
      if (granted && nv != null && nv.IsValid() && !nv.IsOwner()) {
        nv.ClaimOwnership();
        Plugin.Log?.LogInfo($"[QuickStack] {Utils.GetPrefabName(__instance.gameObject)}: stack granted before the hand-over arrived - chest claimed before moving items");
      }
      // every last path out closes the watch through the finalizer below
      stackChest = granted ? __instance : null;
      return true;
    }
    static void Finalizer(Container __instance, bool __state) {
      // This clears the flag only when this answer set it, so a foreign stack answered in between
      // can't end this mod's watch.
      if (__state) ours = false;
      // The chest is saved only when this call opened the watch. Without this guard a stack
      // answered for another chest could save the wrong one.
      if (stackChest != __instance) return;
      stackChest = null;
      var nv = __instance != null ? __instance.m_nview : null;
      // Only the owning client saves, so a chest whose ownership left during the transfer is not
      // written from here.
      if (nv != null && nv.IsValid() && nv.IsOwner()) save.Invoke(__instance, null);
    }
  }

  // runes-chest stacks waiting for this client to own the chest, each with a deadline
  static readonly List<(Container chest, bool own, float until)> runeWaits = [];

  [HarmonyPatch(typeof(Player), "Update")]
  static class RuneWait {
    static void Postfix(Player __instance) {
      if (__instance != Player.m_localPlayer || runeWaits.Count == 0) return;
      // The loop walks backwards so RemoveAt leaves the indices still to visit unchanged.
      for (int i = runeWaits.Count - 1; i >= 0; i--) {
        var (chest, own, until) = runeWaits[i];
        var nv = chest != null ? chest.m_nview : null;
        if (nv == null || !nv.IsValid()) { runeWaits.RemoveAt(i); continue; }
        // The entry is removed before RuneStack runs, so a throw inside it can't make the same
        // stack repeat every frame.
        if (nv.IsOwner()) { runeWaits.RemoveAt(i); RuneStack(chest, own); continue; }
        if (Time.time > until) {
          runeWaits.RemoveAt(i);
          Plugin.Log?.LogWarning($"[QuickStack] {Utils.GetPrefabName(chest.gameObject)}: the chest was not handed over in time - no runes moved");
        }
      }
    }
  }

  static readonly MethodInfo save = AccessTools.Method(typeof(Container), "Save");

  // bag items set aside while a stack runs, put back by the finalizer, and the
  // counts taken before it
  static readonly List<ItemDrop.ItemData> held = [];
  static int chestBefore, bagBefore;
  // set-aside items the finalizer has put back, over the session
  internal static int PutBack;

  [HarmonyPatch(typeof(Inventory), "StackAll")]
  static class Stack {
    /// <summary>
    /// held is cleared and the chest count is taken before any early return, so the postfix and
    /// finalizer never see a leftover list or count from an earlier stack.
    /// </summary>
    static void Prefix(Inventory __instance, Inventory fromInventory, ref bool message) {
      held.Clear();
      chestBefore = __instance != null ? Count(__instance) : 0;
      if (Player.m_localPlayer == null || fromInventory != Player.m_localPlayer.GetInventory()) return;
      // A stack not asked for by this mod still never moves items from other mods' slots. Those
      // items are pulled out of the list for the length of the call and put back by the finalizer.
      if (!ours) {
        // any other stack leaves the items in other mods' slots behind
        foreach (var it in fromInventory.m_inventory)
          if (it != null && InForeignSlot(it)) held.Add(it);
        foreach (var it in held) fromInventory.m_inventory.Remove(it);
        return;
      }
      message = false; // our own tally reports the result
      // In this mod's own stack only the items Movable allows stay in the bag list. Hotbar,
      // equipped, locked and pocketed items are set aside so the game's stack can't reach them.
      var keep = new HashSet<ItemDrop.ItemData>(Movable(Player.m_localPlayer));
      foreach (var it in fromInventory.m_inventory)
        if (!keep.Contains(it)) held.Add(it);
      foreach (var it in held) fromInventory.m_inventory.Remove(it);
      // The bag count is taken after the set-aside items are removed, so the postfix difference
      // counts only what actually left the movable items.
      bagBefore = Count(fromInventory);
    }
    static void Postfix(Inventory __instance, Inventory fromInventory) {
      if (!ours) return;
      // For example, 40 in the bag before and 25 after gives 15 moved. The difference is clamped
      // at zero so a bag that grew during the call adds nothing to the tally.
      int fromBag = Mathf.Max(0, bagBefore - Count(fromInventory));
      int toChest = __instance != null ? Count(__instance) - chestBefore : 0;
      var nv = stackChest != null ? stackChest.m_nview : null;
      Plugin.Log?.LogInfo($"[QuickStack] {(stackChest != null ? Utils.GetPrefabName(stackChest.gameObject) : "?")}: bag -{fromBag}, chest +{toChest}, chest owned here {nv != null && nv.IsValid() && nv.IsOwner()}");
      if (toChest != fromBag) Plugin.Log?.LogWarning($"[QuickStack] bag and chest counts differ: bag -{fromBag}, chest +{toChest}");
      Tally(fromBag, null);
    }
    /// <summary>
    /// A finalizer runs even if the game's stack throws, so set-aside items are always returned to
    /// the bag.
    /// </summary>
    static void Finalizer(Inventory fromInventory) {
      if (held.Count == 0) return;
      // Each item is added back only if it is not already present, so an item the stack itself
      // left in place is not listed twice.
      foreach (var it in held) if (!fromInventory.m_inventory.Contains(it)) { fromInventory.m_inventory.Add(it); PutBack++; }
      held.Clear();
      fromInventory.Changed();
    }
  }

  // the chest a granted stack is moving items into
  static Container? stackChest;
}

// Quieter output for anything this mod dumps in bulk: wrap such a dump in
// Run(); the game's log lines it writes are dropped. Summaries go through
// Summary(), which always logs.
public static partial class QuietLog {
}
