/*
 * Gives other addons a string-keyed way to read and change the player's extra equipment cells, the
 * coin purse and item looks without touching the host's internal types. Cell keys are built once
 * from the Slot enum. Every cell call first resolves its key back to a Slot, then hands off to
 * State, Wallet, EquipRows or the gear cells. Calls that read or change a player's cells give
 * empty results while the system is off. Calls that change something report it through Pov.Mark
 * under a channel such as "equipment", "purse", "looks" or "host". The remaining classes are
 * read-only views of an item's affixes, implicits and sockets, plus a disposable wrapper around
 * the preview doll.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using PassiveTree;
using PassiveTree.Gear;

namespace Selnotix.Api {
    /// <summary>
    /// The places the player dresses: an addon may turn the equipment system off, see its shape,
    /// and act on a cell without reaching inside the host.
    /// </summary>
    public static class Equipment {

        public const string RingKey = "selnotix.ring";

        /// <summary>True while the equipment system should do its job.</summary>
        public static bool On => Module.On;

        /// <summary>The addon that turned the system off.</summary>
        public static string TurnedOffFor => Module.Foreign;

        /// <summary>
        /// Turns the equipment system off so this addon can run one of its own. Name the AddonId, or
        /// pass an empty string to give the system back.
        /// </summary>
        public static void TurnOff(string owner) {
            // A null owner and an empty owner both clear ApiOff, so giving the system back stores
            // null rather than an empty name.
            Module.ApiOff = string.IsNullOrEmpty(owner) ? null : owner;
            Plugin.Log?.LogInfo("[API] equipment system " + (string.IsNullOrEmpty(owner) ? "given back to Path of Selnotix" : "turned off by " + owner));

            // Every call marks "host", whether it turns the system off or gives it back.
            Pov.Mark("host");
        }
        /// <summary>
        /// Cached snapshot that stays null until Cells is first read, then is reused for the rest
        /// of the process.
        /// </summary>
        private static List<CellInfo> cells;

        /// <summary>
        /// Every place the player dresses, as a stable snapshot. Each holds at most one item and is
        /// named by an unchanging string key.
        /// </summary>
        public static IReadOnlyList<CellInfo> Cells {
            get {
                // Later reads return the same list instance, so the set of cells and their keys
                // never change after the first read.
                if (cells != null) return cells;
                cells = new List<CellInfo>();
                // Enum.GetValues returns the Slot values sorted by value, so Cells lists the cells
                // in that order.
                foreach (Slot s in (Slot[])Enum.GetValues(typeof(Slot))) {
                    // The two hand slots are skipped, so no key resolves to them and hand-held
                    // items can't be read or set through this API.
                    if (s == Slot.RightHand || s == Slot.LeftHand) continue;
                    (string id, CellKind kind, int index) = Describe(s);
                    // Worn is false for storage cells and for the quiver cell, and true for every
                    // other cell.
                    cells.Add(new CellInfo {
                        Id = id, Kind = kind, Index = index, Slot = s,
                        Worn = !State.IsStorage(s) && s != Slot.Quiver,
                    });
                }
                return cells;
            }
        }

        /// <summary>Resolves a key returned in <see cref="CellInfo.Id"/> to its cell, or null.</summary>
        public static CellInfo Cell(string id) {
            // Linear scan using ordinal, case-sensitive string equality. Every built key is
            // non-null, so a null or unknown key matches nothing and falls through to null.
            foreach (CellInfo c in Cells) if (c.Id == id) return c;
            return null;
        }

        /// <summary>True if <paramref name="item"/> is a ring the ring cells would take.</summary>
        public static bool IsRing(ItemDrop.ItemData item) => State.IsRingItem(item);

        /// <summary>Registers a quiver: an item type that, while worn, supplies arrow cells.</summary>
        /// <remarks>
        /// <paramref name="prefab"/> is the quiver's prefab name. <paramref name="arrowCells"/> how
        /// many. Wearing is left to the game through <c>EquipItem</c>. A quiver with other
        /// arrangements uses the full form.
        /// </remarks>
        public static bool RegisterQuiver(string prefab, int arrowCells) {
            // The equip delegate short-circuits: a quiver that is already worn reports true
            // without a second EquipItem call, and otherwise EquipItem's result decides.
            return RegisterQuiver(prefab, arrowCells,
                (p, it) => p.IsItemEquiped(it) || p.EquipItem(it),
                (p, it) => p.UnequipItem(it),
                (p, it) => p.IsItemEquiped(it));
        }

        /// <summary>
        /// Registers a quiver with its own ways to put it on, take it off and tell whether it is worn.
        /// </summary>
        /// <remarks>
        /// <paramref name="equip"/> puts the quiver on and must report whether it is worn.
        /// </remarks>
        public static bool RegisterQuiver(string prefab, int arrowCells,
                                    Func<Player, ItemDrop.ItemData, bool> equip,
                                    Action<Player, ItemDrop.ItemData> unequip,
                                    Func<Player, ItemDrop.ItemData, bool> isEquipped) {
            // Only an ArgumentException becomes a false return with a warning; any other exception
            // from EquipmentApi.RegisterQuiver reaches the caller.
            try {
                EquipmentApi.RegisterQuiver(prefab, arrowCells, equip, unequip, isEquipped);
            } catch (ArgumentException ex) {
                Plugin.Log?.LogWarning($"[API] RegisterQuiver({prefab}): {ex.Message}");
                return false;
            }
            Plugin.Log?.LogInfo($"[API] quiver {prefab} registered: {arrowCells} arrow cells");

            // Reached only after a successful registration, because the failure path has already
            // returned.
            Pov.Mark("equipment");
            return true;
        }

        /// <summary>Arrow cells an item supplies.</summary>
        public static int QuiverCells(ItemDrop.ItemData item) => EquipmentApi.Capacity(item, false);

        /// <summary>The item in a cell, or null while the system is off or nothing is there.</summary>
        public static ItemDrop.ItemData ItemIn(Player player, string cell) {
            CellInfo c = Cell(cell);
            // An unknown key, a null player and the system being off all give null, the same as an
            // empty cell, so the result alone cannot tell these cases apart.
            if (c == null || player == null || !On) return null;
            return State.Item(player, c.Slot);
        }

        /// <summary>True if the cell is open to the player.</summary>
        public static bool IsOpen(Player player, string cell) {
            CellInfo c = Cell(cell);
            // Besides the checks ItemIn makes, a cell also counts as closed when State.Enabled
            // rejects that slot for this player.
            return c != null && player != null && On && State.Enabled(player, c.Slot);
        }

        /// <summary>True if the item fits the cell.</summary>
        public static bool Accepts(string cell, ItemDrop.ItemData item) {
            CellInfo c = Cell(cell);
            // Compares only the cell and the item. Neither the On flag nor any player is
            // consulted, so this can answer true while Put would refuse.
            return c != null && State.Accepts(c.Slot, item);
        }

        /// <summary>Puts an item in a cell. Returns false if the cell is closed or would not take it.</summary>
        public static bool Put(Player player, string cell, ItemDrop.ItemData item) {
            CellInfo c = Cell(cell);
            if (c == null || player == null || !On) return false;
            bool ok = State.Assign(player, c.Slot, item);
            // Only a successful assignment marks "equipment"; a refused Put marks nothing.
            if (ok) {
                Pov.Mark("equipment");
            }
            return ok;
        }

        /// <summary>Takes whatever is in a cell out of it.</summary>
        public static void TakeOut(Player player, string cell) {
            CellInfo c = Cell(cell);
            if (c == null || player == null || !On) return;
            // Clears and then marks "equipment" even when the cell held nothing.
            State.Clear(player, c.Slot);
            Pov.Mark("equipment");
        }

        /// <summary>Where a cell's item lies in the bag, so it can be shown or taken. (-1, -1) off the bag.</summary>
        public static Vector2i GridPosition(Player player, string cell) {
            // Unlike the other cell calls, this one does not check On. A null player, a missing
            // inventory or an unknown key all give (-1, -1).
            CellInfo c = Cell(cell);
            var inv = player?.GetInventory();
            if (c == null || inv == null) return new Vector2i(-1, -1);
            // When the gear cells are external, only storage cells sit in the bag and are found
            // through Cells.At. Otherwise the position comes from the equipment rows, but only if
            // those rows belong to this inventory.
            if (PassiveTree.Gear.Cells.External) {
                var fit = State.IsStorage(c.Slot) ? PassiveTree.Gear.Cells.At(player, c.Slot) : null;
                return fit == null ? new Vector2i(-1, -1) : fit.m_gridPos;
            }
            return EquipRows.Owns(inv) ? EquipRows.Pos(inv, c.Slot) : new Vector2i(-1, -1);
        }

        /// <summary>True if the position is one of this addon's cells, so clicking it means the addon's item.</summary>
        public static bool IsCellPosition(Player player, Vector2i position) {
            if (player == null) return false;
            if (!PassiveTree.Gear.Cells.External) return EquipRows.IsCell(player, position);
            // In external mode a position counts only if an item sits there and the gear cells
            // hold that very item, so an empty square is never a cell position.
            var clicked = player.GetInventory()?.GetItemAt(position.x, position.y);
            return clicked != null && PassiveTree.Gear.Cells.Holds(player, clicked);
        }

        /// <summary>How many of the bag's own grid rows are shown; the equipment rows underneath are not counted.</summary>
        public static int BackpackRows(Player player) {
            var inv = player?.GetInventory();
            // Falls back to the full inventory height when the gear cells are external or the
            // equipment rows are not attached, and to 0 when there is no player or inventory. Only
            // attached rows report the narrower visible count.
            if (inv == null || PassiveTree.Gear.Cells.External || !EquipRows.Owns(inv)) return inv?.GetHeight() ?? 0;
            return EquipRows.Visible(inv);
        }

        /// <summary>Sets how many of the bag's own grid rows are shown.</summary>
        public static bool SetBackpackRows(Player player, int rows) => player != null && !PassiveTree.Gear.Cells.External && EquipRows.SetBackpack(player, rows);

        /// <summary>How many Selnotix food cells are able to be filled.</summary>
        public static int FoodCells(Player player) => player != null && On ? State.FoodCount(player) : 0;

        /// <summary>How many Selnotix potion cells are able to be filled.</summary>
        public static int PotionCells(Player player) => player != null && On ? State.PotionCount(player) : 0;

        /// <summary>How many Selnotix arrow cells are able to be filled.</summary>
        public static int ArrowCells(Player player) => player != null && On ? State.ArrowCount(player) : 0;

        /// <summary>Names the addon that places the equipment panel.</summary>
        public static void Host(string owner) => Pov.SetHost("equipment", owner);

        /// <summary>The addon placing the panel.</summary>
        public static string HostedBy => Pov.HostOf("equipment");

        /// <summary>The keyboard key bound to a cell, as the game writes it, or an empty string.</summary>
        public static string KeyLabel(string cell) {
            CellInfo c = Cell(cell);
            if (c == null) return "";
            // Any exception while reading or formatting a binding gives an empty string instead of
            // reaching the caller.
            try {
                switch (c.Kind) {
                    case CellKind.Food: return Keys.Short(Module.FoodKeys[c.Index].Value);
                    // The potion key list may be absent, in which case potion cells have no label.
                    case CellKind.Potion: return Module.PotionKeys != null ? Keys.Short(Module.PotionKeys[c.Index].Value) : "";
                    case CellKind.Tool: return Keys.Short(Module.ToolKeys[c.Index].Value);
                    // Only the first arrow cell has a binding; every other arrow cell reads as
                    // empty.
                    case CellKind.Arrow: return c.Index == 0 ? Keys.Short(Module.ArrowKey.Value) : "";
                    default: return "";
                }
            } catch {
                return "";
            }
        }

        /// <summary>Builds the stable key, kind and index of a cell.</summary>
        static (string id, CellKind kind, int index) Describe(Slot s) {
            // Each group check turns the enum value into a zero-based index by subtracting a fixed
            // offset, and the key is the group name followed by that index. For example, a food
            // slot whose value is 12 becomes "food.2" with index 2.
            int n = (int)s;
            if (State.IsFood(s))    return ("food." + (n - 10), CellKind.Food, n - 10);
            if (State.IsPotion(s))  return ("potion." + (n - 32), CellKind.Potion, n - 32);
            if (State.IsArrow(s))   return ("arrow." + (n - 13), CellKind.Arrow, n - 13);
            if (State.IsTool(s))    return ("tool." + (n - 16), CellKind.Tool, n - 16);
            if (State.IsWallet(s))  return ("purse." + (n - 24), CellKind.Purse, n - 24);
            if (State.IsKey(s))     return ("key." + (n - 35), CellKind.Key, n - 35);

            // Reached only by slots outside all six groups above, because the group checks return
            // first.
            switch (s) {
                case Slot.Belt:        return ("belt", CellKind.Belt, 0);
                case Slot.Quiver:      return ("quiver", CellKind.Quiver, 0);
                case Slot.Trinket:     return ("trinket", CellKind.Trinket, 0);
                case Slot.Trinket2:    return ("trinket.1", CellKind.Trinket, 1);
                case Slot.Trinket3:    return ("trinket.2", CellKind.Trinket, 2);
                // The hand trinket shares the Trinket kind at index 3, after the three numbered
                // trinkets.
                case Slot.TrinketHand: return ("trinket.hand", CellKind.Trinket, 3);
                // Utility indices are fixed per slot rather than following the order of the cases:
                // wisp 1, wishbone 2, tome 3, earring 4, lantern 5.
                case Slot.Utility:     return ("utility", CellKind.Utility, 0);
                case Slot.UtilityWisp: return ("utility.wisp", CellKind.Utility, 1);
                case Slot.Tome:        return ("utility.tome", CellKind.Utility, 3);
                case Slot.BeltLantern:     return ("belt.lantern", CellKind.Utility, 5);
                case Slot.SiegeCrossbow:   return ("siege.crossbow", CellKind.Siege, 0);
                case Slot.BoltMagazine:    return ("siege.bolts", CellKind.Siege, 1);
                case Slot.Earring:         return ("utility.earring", CellKind.Utility, 4);
                case Slot.UtilityWishbone: return ("utility.wishbone", CellKind.Utility, 2);
                case Slot.Ring0:
                case Slot.Ring1:
                case Slot.Ring2:
                case Slot.Ring3:
                case Slot.Ring4:
                case Slot.Ring5:
                case Slot.Ring6:
                case Slot.Ring7:
                case Slot.Ring8:
                // All ten ring slots share one formula, so a ring slot whose value is 50 gives
                // "ring.2" with index 2.
                case Slot.Ring9:           return ("ring." + (n - 48), CellKind.Ring, n - 48);
                // Every other slot becomes an Armour cell at index 0, keyed by its enum name in
                // lower case, so renaming such an enum member changes its public key.
                default:               return (s.ToString().ToLowerInvariant(), CellKind.Armour, 0);
            }
        }
    }

    /// <summary>The coin purse.</summary>
    public static class Purse {
        /// <summary>True if the purse has been turned on.</summary>
        public static bool Open(Player player) => player != null && Equipment.On && Wallet.Enabled(player);

        /// <summary>The coins held in it.</summary>
        public static int Coins(Player player) => player != null && Equipment.On ? Wallet.Total(player) : 0;

        /// <summary>Empties it.</summary>
        public static void Empty(Player player) {
            // Without a player, or while the system is off, this neither empties the purse nor
            // marks "purse".
            if (player != null && Equipment.On) {
                Wallet.Empty(player);
                Pov.Mark("purse");
            }
        }
    }

    /// <summary>
    /// One stat an affix contributes, as the mod sees it.
    /// </summary>
    public sealed class AffixStat {
        /// <summary>The mod's name for the stat.</summary>
        public string Stat { get; internal set; }

        /// <summary>How the value reads.</summary>
        public string Form { get; internal set; }

        /// <summary>The number itself.</summary>
        public float Value { get; internal set; }

        /// <summary>
        /// What the value applies to.
        /// </summary>
        public IReadOnlyList<string> Subjects { get; internal set; }
    }

    /// <summary>
    /// One instance of an affix on an item.
    /// </summary>
    public sealed class AffixInfo {

        /// <summary>
        /// The catalog entry, or null where the affix is <see cref="AffixPlace.Unique"/>.
        /// </summary>
        public AffixDefinition Definition => Place == AffixPlace.Unique ? null : AffixCatalog.Get(Id);

        /// <summary>The affix id, for <see cref="AffixCatalog.Get"/>.</summary>
        public string Id { get; internal set; }

        /// <summary>Where the affix was rolled.</summary>
        public AffixPlace Place { get; internal set; }
        /// <summary>
        /// The tier exactly as stored; the public getter converts it for each caller.
        /// </summary>
        string tier;
        /// <summary>
        /// The tier the affix was rolled at, in the form the calling addon expects.
        /// </summary>
        public string Tier {
            // NoInlining keeps this getter in its own stack frame, so GetCallingAssembly names the
            // assembly of the code that read Tier. If the getter were inlined it could name a
            // different assembly, and ApiTiers.Old would then judge the wrong caller.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get => ApiTiers.ItemOut(tier, ApiTiers.Old(System.Reflection.Assembly.GetCallingAssembly()));
            // Stores the value without converting it; conversion happens only when Tier is read.
            internal set => tier = value;
        }

        /// <summary>The number actually rolled.</summary>
        public float Value { get; internal set; }

        /// <summary>The range <see cref="Value"/> was drawn from, low end.</summary>
        public float Min { get; internal set; }

        /// <summary>The range <see cref="Value"/> was drawn from, high end.</summary>
        public float Max { get; internal set; }

        /// <summary>The drawn sentence, as written on the tooltip.</summary>
        public string Text { get; internal set; }

        /// <summary>True for a local affix.</summary>
        public bool Local { get; internal set; }

        /// <summary>The stat contributions this instance yields.</summary>
        public IReadOnlyList<AffixStat> Stats { get; internal set; }
    }

    /// <summary>One implicit roll on an item.</summary>
    public sealed class ImplicitInfo {

        /// <summary>The implicit id.</summary>
        public string Id { get; internal set; }

        /// <summary>The whole number the roll produced.</summary>
        public int Value { get; internal set; }

        /// <summary>The whole number the roll drew from, low end, with <see cref="Max"/>.</summary>
        public int Min { get; internal set; }

        /// <summary>The whole number the roll drew from, high end, with <see cref="Min"/>.</summary>
        public int Max { get; internal set; }

        /// <summary>The drawn sentence, as written on the tooltip.</summary>
        public string Text { get; internal set; }
    }

    /// <summary>One socket on an item.</summary>
    public sealed class SocketInfo {

        /// <summary>The socket's kind.</summary>
        public string Kind { get; internal set; }

        /// <summary>What is set in it.</summary>
        public string Sigil { get; internal set; }
    }

    /// <summary>
    /// Item looks and transmog.
    /// </summary>
    public static class Looks {

        /// <summary>The item that stands for the hidden look.</summary>
        public static ItemDrop.ItemData HiddenLook => State.Hidden;

        /// <summary>True if the item's look can be changed.</summary>
        public static bool CanChange(ItemDrop.ItemData item) => item != null && State.Skinnable(item);

        /// <summary>The looks an item can take.</summary>
        public static IReadOnlyList<ItemDrop.ItemData> Choices(ItemDrop.ItemData item) =>
            item != null ? State.Skins(item).ToList() : new List<ItemDrop.ItemData>();

        /// <summary>True if the look may be picked: the hidden look or an unlocked one.</summary>
        public static bool IsOpen(ItemDrop.ItemData look) => look != null && (look == State.Hidden || State.Unlocked(look));

        /// <summary>
        /// The look an item shows as, or the item where it has no separate look.
        /// </summary>
        public static ItemDrop.ItemData Current(Player player, ItemDrop.ItemData item) =>
            player == null || item == null ? item : State.Look(player, item) ?? item;

        /// <summary>True if two items show the same model.</summary>
        public static bool SameLook(ItemDrop.ItemData a, ItemDrop.ItemData b) => State.SameLook(a, b);

        /// <summary>How many runes the player has, payment for changing looks.</summary>
        public static int Runes(Player player) => player != null ? State.Runes(player) : 0;

        /// <summary>The rune's icon, for the menu.</summary>
        public static Sprite RuneIcon {
            get {
                // ObjectDB.instance is tested with Unity's object-to-bool conversion, so a
                // database that is destroyed or not yet created gives null instead of throwing.
                var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(Transmog.RuneName) : null;
                // A missing rune prefab also yields null, so the menu must handle having no icon.
                return prefab ? prefab.GetComponent<ItemDrop>().m_itemData.GetIcon() : null;
            }
        }

        /// <summary>
        /// Why the look would be refused for the item, or an empty string.
        /// </summary>
        public static string WhyNot(Player player, ItemDrop.ItemData item, ItemDrop.ItemData look, bool canHide) =>
            player != null && item != null ? State.RefusalFor(player, item, look, canHide) : "";

        /// <summary>
        /// Applies looks to items: <paramref name="looks"/> names for each item the look it shows as
        /// and whether it may show as nothing. Returns the message to show.
        /// </summary>
        public static string Apply(Player player, IList<(ItemDrop.ItemData item, ItemDrop.ItemData look, bool canHide)> looks) {
            // A null player or a null list returns an empty message and marks nothing. Otherwise
            // "looks" is marked and ApiAll's message is returned, whatever it says.
            if (player == null || looks == null) return "";
            string msg = State.ApplyAll(player, looks);
            Pov.Mark("looks");
            return msg;
        }

        /// <summary>Puts an item back to its own look.</summary>
        public static void Reset(Player player, ItemDrop.ItemData item) {
            // Nothing is reset or marked unless both a player and an item are given.
            if (player != null && item != null) {
                State.ResetItem(player, item);
                Pov.Mark("looks");
            }
        }

        /// <summary>
        /// The dressed doll for a menu, drawn into <paramref name="target"/>, or null without a target.
        /// </summary>
        public static LookPortrait CreatePortrait(RawImage target) => target ? new LookPortrait(target) : null;
    }

    /// <summary>
    /// A dressed doll for a menu, from <see cref="Looks.CreatePortrait"/>.
    /// </summary>
    public sealed class LookPortrait : IDisposable {
        /// <summary>
        /// The wrapped doll; every public member of this class forwards to it.
        /// </summary>
        private readonly Portrait portrait;

        /// <summary>
        /// Internal, so a portrait is made only through Looks.CreatePortrait, which has already
        /// checked that the target exists.
        /// </summary>
        internal LookPortrait(RawImage target) {
            portrait = new Portrait(target);
        }

        /// <summary>
        /// Redraws the doll. Call from the owning screen's update.
        /// </summary>
        public void Tick(Player player) => portrait.Tick(player);

        /// <summary>Hides the doll.</summary>
        public void Hide() => portrait.Hide();

        /// <summary>Turns the doll by this many degrees.</summary>
        public void Turn(float degrees) => portrait.Turn(degrees);

        /// <summary>Retired: no background is drawn any more.</summary>
        [Obsolete("The portrait no longer draws the surroundings behind the doll; this property does nothing.")]
        public bool ShowBackground { get => false; set { } }

        /// <summary>
        /// Maps an item to the one shown on the doll in its place.
        /// </summary>
        public System.Func<ItemDrop.ItemData, ItemDrop.ItemData> TryOn { get => portrait.TryOn; set => portrait.TryOn = value; }

        /// <summary>Releases the portrait.</summary>
        public void Dispose() => portrait.Dispose();
    }
}
