using System;
using System.Collections.Generic;
using System.Linq;
using PassiveTree;
using PassiveTree.Gear;
using UnityEngine;

namespace Selnotix.Api
{
    /// <summary>
    /// The equipment cells that sit beside the vanilla gear. Every cell has an
    /// <c>Id</c>, for example "food.2" or "ring.0".
    /// </summary>
    public static class Equipment
    {
        /// <summary>
        /// Built once on first read of Cells and then reused, so every caller sees the same
        /// CellInfo objects. A Slot added to the enum later only shows up if it is there before
        /// that first read.
        /// </summary>
        static List<CellInfo> cells;

        public const string RingKey = "selnotix.ring";

        /// <summary>Whether the equipment system is running.</summary>
        public static bool On => Module.On;

        /// <summary>Who turned the equipment system off, or null.</summary>
        public static string TurnedOffFor => Module.Foreign;

        /// <summary>Turn the equipment system off for an owner; null or empty gives it back.</summary>
        public static void TurnOff(string owner)
        {
            // An empty owner is stored as null, so "" and null both give the system back.
            Module.ApiOff = string.IsNullOrEmpty(owner) ? null : owner;
            PassiveTree.Plugin.Log?.LogInfo(
                "[API] equipment system " + (owner == null ? "given back to Path of Selnotix" : "turned off by " + owner));
            // Recorded as a "host" change, which is raised with the next Changed notice.
            Pov.Mark("host");
        }

        public static IReadOnlyList<CellInfo> Cells
        {
            get
            {
                if (cells != null) return cells;
                cells = new List<CellInfo>();
                // Enum.GetValues lists slots in ascending numeric order, so Cells keeps that
                // order.
                foreach (Slot s in Enum.GetValues(typeof(Slot)))
                {
                    // The hands are left out because they are not cells of their own.
                    if (s == Slot.RightHand || s == Slot.LeftHand) continue;
                    var (id, kind, i) = Describe(s);
                    cells.Add(new CellInfo
                    {
                        Id = id, Kind = kind, Index = i, Slot = s,
                        Worn = !State.IsStorage(s) && s != Slot.Quiver,
                    });
                }
                return cells;
            }
        }

        /// <summary>
        /// This is a linear search by exact, case-sensitive Id. An unknown id or a null id gives
        /// null, and every public member below turns that null into a harmless default.
        /// </summary>
        public static CellInfo Cell(string id)
        {
            foreach (var c in Cells) if (c.Id == id) return c;
            return null;
        }

        /// <summary>Whether the item is a ring.</summary>
        public static bool IsRing(ItemDrop.ItemData item) => State.IsRingItem(item);

        /// <summary>
        /// What is in the cell, or null. Safe when the cell is empty or the
        /// equipment system is off.
        /// </summary>
        public static ItemDrop.ItemData ItemIn(Player player, string cell)
        {
            var c = Cell(cell);
            if (c == null || player == null || !On) return null;
            return State.Item(player, c.Slot);
        }

        /// <summary>Whether the cell is turned on for the player.</summary>
        public static bool IsOpen(Player player, string cell)
        {
            var c = Cell(cell);
            return c != null && player != null && On && State.Enabled(player, c.Slot);
        }

        /// <summary>Whether the cell would take this item.</summary>
        public static bool Accepts(string cell, ItemDrop.ItemData item)
        {
            var c = Cell(cell);
            return c != null && State.Accepts(c.Slot, item);
        }

        /// <summary>Move an item into a cell. False when it could not be put there.</summary>
        public static bool Put(Player player, string cell, ItemDrop.ItemData item)
        {
            var c = Cell(cell);
            if (c == null || player == null || !On) return false;
            bool ok = State.Assign(player, c.Slot, item);
            // The change is recorded only when the item was actually placed.
            if (ok) Pov.Mark("equipment");
            return ok;
        }

        /// <summary>Empty a cell.</summary>
        public static void TakeOut(Player player, string cell)
        {
            var c = Cell(cell);
            if (c == null || player == null || !On) return;
            State.Clear(player, c.Slot);
            // Unlike Put, this records a change even when the cell was already empty.
            Pov.Mark("equipment");
        }

        /// <summary>
        /// Where a cell's item sits in the backpack grid, or (-1, -1) when
        /// there is nothing there.
        /// </summary>
        public static Vector2i GridPosition(Player player, string cell)
        {
            var c = Cell(cell);
            var inv = (player as Humanoid)?.GetInventory();
            if (c == null || inv == null) return new Vector2i(-1, -1);

            // When another mod provides the cells, only storage cells have a grid position. It is
            // taken from the item that mod holds there.
            if (PassiveTree.Gear.Cells.External)
            {
                var held = State.IsStorage(c.Slot) ? PassiveTree.Gear.Cells.At(player, c.Slot) : null;
                return held != null ? held.m_gridPos : new Vector2i(-1, -1);
            }
            // Without an external provider, a position exists only when EquipRows manages this
            // inventory.
            return EquipRows.Owns(inv) ? EquipRows.Pos(inv, c.Slot)
                                       : new Vector2i(-1, -1);
        }

        /// <summary>True when the backpack position belongs to an equipment cell.</summary>
        public static bool IsCellPosition(Player player, Vector2i position)
        {
            if (player == null) return false;
            // The test differs by mode. Here EquipRows decides; otherwise the position is a cell
            // if the item there is one the provider holds.
            if (!PassiveTree.Gear.Cells.External) return EquipRows.IsCell(player, position);
            var item = (player as Humanoid).GetInventory()?.GetItemAt(position.x, position.y);
            return item != null && PassiveTree.Gear.Cells.Holds(player, item);
        }

        public static int BackpackRows(Player player)
        {
            var inv = (player as Humanoid)?.GetInventory();
            if (inv == null) return 0;
            // The full inventory height is used unless EquipRows manages the inventory, in which
            // case only its visible rows are counted.
            return PassiveTree.Gear.Cells.External || !EquipRows.Owns(inv) ? inv.GetHeight() : EquipRows.Visible(inv);
        }

        /// <summary>Ask for the backpack to run to a number of rows.</summary>
        public static bool SetBackpackRows(Player player, int rows)
        {
            // Row counts cannot be set while an external provider supplies the cells.
            if (player == null || PassiveTree.Gear.Cells.External) return false;
            return EquipRows.SetBackpack(player, rows);
        }

        /// <summary>
        /// All three counts give 0 when there is no player or the equipment system is off.
        /// </summary>
        public static int FoodCells(Player player) =>
            player != null && On ? State.FoodCount(player) : 0;

        public static int PotionCells(Player player) =>
            player != null && On ? State.PotionCount(player) : 0;

        public static int ArrowCells(Player player) =>
            player != null && On ? State.ArrowCount(player) : 0;

        /// <summary>Say that another mod draws the equipment cells; null or empty gives it back.</summary>
        public static void Host(string owner) => Selnotix.Api.Pov.SetHost("equipment", owner);

        /// <summary>Who draws the equipment cells, or null.</summary>
        public static string HostedBy => Selnotix.Api.Pov.HostOf("equipment");

        /// <summary>The key bound to a cell, or "" for a cell that has none.</summary>
        public static string KeyLabel(string cell)
        {
            var c = Cell(cell);
            if (c == null) return "";
            try
            {
                switch (c.Kind)
                {
                    case CellKind.Food:  return Keys.Short(Module.FoodKeys[c.Index].Value);
                    // The potion key list may be absent, and that gives "".
                    case CellKind.Potion:return Module.PotionKeys != null
                                             ? Keys.Short(Module.PotionKeys[c.Index].Value) : "";
                    case CellKind.Tool:  return Keys.Short(Module.ToolKeys[c.Index].Value);
                    // Only the first arrow cell has a key bound; every other arrow cell reports
                    // "".
                    case CellKind.Arrow: return c.Index == 0 ? Keys.Short(Module.ArrowKey.Value) : "";
                    default: return "";
                }
            }
            catch { return ""; }
        }

        static (string, CellKind, int) Describe(Slot s)
        {
            // Each family's Index is the slot's enum value minus the value of that family's first
            // slot. For example, a food slot whose value is 12 becomes "food.2" with Index 2, and
            // Ring value 50 becomes "ring.2". Renumbering the Slot enum changes these ids.
            int i = (int)s;
            // The family tests run before the switch, so a slot matched here never reaches the
            // named cases below.
            if (State.IsFood(s))   return ("food." + (i - 10), CellKind.Food, i - 10);
            if (State.IsPotion(s)) return ("potion." + (i - 32), CellKind.Potion, i - 32);
            if (State.IsArrow(s))  return ("arrow." + (i - 13), CellKind.Arrow, i - 13);
            if (State.IsTool(s))   return ("tool." + (i - 16), CellKind.Tool, i - 16);
            if (State.IsWallet(s)) return ("purse." + (i - 24), CellKind.Purse, i - 24);
            if (State.IsKey(s))    return ("key." + (i - 35), CellKind.Key, i - 35);
            switch (s)
            {
                case Slot.Belt:        return ("belt", CellKind.Belt, 0);
                case Slot.Quiver:      return ("quiver", CellKind.Quiver, 0);
                case Slot.Trinket:     return ("trinket", CellKind.Trinket, 0);
                case Slot.Trinket2:    return ("trinket.1", CellKind.Trinket, 1);
                case Slot.Trinket3:    return ("trinket.2", CellKind.Trinket, 2);
                case Slot.TrinketHand: return ("trinket.hand", CellKind.Trinket, 3);
                case Slot.Utility:     return ("utility", CellKind.Utility, 0);
                case Slot.UtilityWisp: return ("utility.wisp", CellKind.Utility, 1);
                case Slot.Tome:        return ("utility.tome", CellKind.Utility, 3);
                case Slot.BeltLantern: return ("belt.lantern", CellKind.Utility, 5);
                case Slot.SiegeCrossbow:return ("siege.crossbow", CellKind.Siege, 0);
                case Slot.BoltMagazine:return ("siege.bolts", CellKind.Siege, 1);
                case Slot.Earring:     return ("utility.earring", CellKind.Utility, 4);
                case Slot.UtilityWishbone:return ("utility.wishbone", CellKind.Utility, 2);
                case Slot.Ring0: case Slot.Ring1: case Slot.Ring2: case Slot.Ring3: case Slot.Ring4:
                case Slot.Ring5: case Slot.Ring6: case Slot.Ring7: case Slot.Ring8: case Slot.Ring9:
                    return ("ring." + (i - 48), CellKind.Ring, i - 48);
            }
            // Anything not matched above is treated as armour and named by its enum name in lower
            // case, with Index 0.
            return (s.ToString().ToLowerInvariant(), CellKind.Armour, 0);
        }
    }

    /// <summary>The coin purse.</summary>
    public static class Purse
    {
        /// <summary>
        /// The purse follows the equipment switch. With the system off it reads as closed and
        /// empty.
        /// </summary>
        public static bool Open(Player player) =>
            player != null && Equipment.On && Wallet.Enabled(player);

        public static int Coins(Player player) =>
            player != null && Equipment.On ? Wallet.Total(player) : 0;

        public static void Empty(Player player)
        {
            if (player != null && Equipment.On) {
                // The purse is emptied, and a change recorded, only while the equipment system is
                // on.
                Wallet.Empty(player);
                Pov.Mark("purse");
            }
        }
    }

    /// <summary>One stat making up an affix, with its number.</summary>
    public sealed class AffixStat
    {
        /// <summary>The stat it changes, for example "damage".</summary>
        public string Stat { get; internal set; }
        public string Form { get; internal set; }
        public float Value { get; internal set; }
        public IReadOnlyList<string> Subjects { get; internal set; }
    }

    /// <summary>One affix rolled on an item.</summary>
    public sealed class AffixInfo
    {
        public string Id { get; internal set; }
        public AffixPlace Place { get; internal set; }
        public string Tier { get; internal set; }
        public float Value { get; internal set; }
        public float Min { get; internal set; }
        public float Max { get; internal set; }
        public string Text { get; internal set; }
        public bool Local { get; internal set; }
        public IReadOnlyList<AffixStat> Stats { get; internal set; }

        /// <summary>The catalog definition, or null for a unique affix.</summary>
        public AffixDefinition Definition =>
            Place != AffixPlace.Unique ? AffixCatalog.Get(Id) : null;
    }

    /// <summary>One implicit on an item.</summary>
    public sealed class ImplicitInfo
    {
        public string Id { get; internal set; }
        public int Value { get; internal set; }
        public int Min { get; internal set; }
        public int Max { get; internal set; }
        public string Text { get; internal set; }
    }

    /// <summary>One socket on an item.</summary>
    public sealed class SocketInfo
    {
        public string Kind { get; internal set; }
        public string Sigil { get; internal set; }
    }

    /// <summary>Wear one item's shape in another's place.</summary>
    public static class Looks
    {
        public static ItemDrop.ItemData HiddenLook => State.Hidden;

        public static bool CanChange(ItemDrop.ItemData item) =>
            item != null && State.Skinnable(item);

        public static IReadOnlyList<ItemDrop.ItemData> Choices(ItemDrop.ItemData item) =>
            item != null ? State.Skins(item).ToList() : new List<ItemDrop.ItemData>();

        public static bool IsOpen(ItemDrop.ItemData look) =>
            look != null && (look == State.Hidden || State.Unlocked(look));

        public static ItemDrop.ItemData Current(Player player, ItemDrop.ItemData item) =>
            player == null || item == null ? item : (State.Look(player, item) ?? item);

        public static bool SameLook(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
            State.SameLook(a, b);

        public static int Runes(Player player) =>
            player != null ? State.Runes(player) : 0;

        public static Sprite RuneIcon
        {
            get
            {
                // Unity's object test also treats a destroyed ObjectDB or prefab as missing,
                // giving a null icon.
                var prefab = ObjectDB.instance
                    ? ObjectDB.instance.GetItemPrefab(Transmog.RuneName) : null;
                return prefab ? prefab.GetComponent<ItemDrop>().m_itemData.GetIcon() : null;
            }
        }

        /// <summary>Why a look cannot be applied, or "" when it can.</summary>
        public static string WhyNot(Player player, ItemDrop.ItemData item,
            ItemDrop.ItemData look, bool canHide)
        {
            // Missing arguments give "", the same answer as "can be applied".
            return player == null || item == null
                ? "" : State.RefusalFor(player, item, look, canHide);
        }

        /// <summary>Change a whole row of shapes at once.</summary>
        public static string Apply(Player player,
            IList<(ItemDrop.ItemData item, ItemDrop.ItemData look, bool hidden)> looks)
        {
            if (player == null || looks == null) return "";
            string why = State.ApplyAll(player, looks);
            // A change is recorded even when the returned reason shows some looks were refused.
            Pov.Mark("looks");
            return why;
        }

        /// <summary>Wear an item as itself.</summary>
        public static void Reset(Player player, ItemDrop.ItemData item)
        {
            if (player != null && item != null) {
                State.ResetItem(player, item);
                Pov.Mark("looks");
            }
        }

        /// <summary>A live picture drawn into an image the mod already has.</summary>
        public static LookPortrait CreatePortrait(UnityEngine.UI.RawImage target) =>
            target ? new LookPortrait(target) : null;
    }

    /// <summary>A render of the player wearing looks.</summary>
    public sealed class LookPortrait : IDisposable
    {
        /// <summary>
        /// Each wrapper owns its portrait, and Dispose passes straight through to it.
        /// </summary>
        readonly Portrait portrait;

        internal LookPortrait(UnityEngine.UI.RawImage target) => portrait = new Portrait(target);

        public void Tick(Player player) => portrait.Tick(player);
        public void Hide() => portrait.Hide();
        public void Turn(float degrees) => portrait.Turn(degrees);

        public bool ShowBackground { get => portrait.ShowBackground; set => portrait.ShowBackground = value; }

        public System.Func<ItemDrop.ItemData, ItemDrop.ItemData> TryOn
        {
            get => portrait.TryOn;
            set => portrait.TryOn = value;
        }

        public void Dispose() => portrait.Dispose();
    }

    /// <summary>The running Path of Selnotix: version, features and change notices.</summary>
    public static class Pov
    {
        public const string Guid = "prirazo.pathofselnotix";

        public const string Version = "1.9.0";

        /// <summary>
        /// AtLeast compares against this value, not against Version.
        /// </summary>
        public static readonly System.Version ApiVersion = System.Version.Parse("1.9.0");
        public static readonly string[] Features = {
            "equipment", "equipment.cells", "equipment.host", "equipment.keys", "equipment.off",
            "purse",
            "looks", "looks.portrait",
            "trinkets", "rings", "rows", "rows.host",
            "progress", "stats",
            "rarity", "rarity.host",
            "tooltip", "tooltip.implicits", "items.details",
            "chests", "quickstack", "quickstack.host",
            "quickstack.locks", "rows.set", "shield",
            "hud", "hud.claim",
            "text",
            "storage",
            "events", "grant",
            "crafting", "build",
            "skills.exempt",
            "creatures", "creatures.leave-alone",
            "difficulty",
            "trees", "trees.custom",
            "ascendancies", "attributes",
            "affixes.custom",
            "items.kinds",
            "treasure-maps", "halls",
            "gems", "ballistas", "make-beast",
            "affixes.catalog", "affixes.alloys",
        };

        /// <summary>True when the major version matches and the minor is at least the one given.</summary>
        public static bool AtLeast(int major, int minor) =>
            ApiVersion.Major == major && ApiVersion.Minor >= minor;

        /// <summary>True when the running version names the feature.</summary>
        public static bool Has(string feature) => Array.IndexOf(Features, feature) >= 0;

        /// <summary>Raised with the areas that changed since the last notice.</summary>
        public static event System.Action<string[]> Changed;

        /// <summary>
        /// Using a set means an area marked several times before a flush is reported once.
        /// </summary>
        static readonly HashSet<string> pending = new HashSet<string>();
        internal static void Mark(string area) => pending.Add(area);
        internal static void Flush()
        {
            if (pending.Count == 0) return;
            // The areas are copied and cleared before listeners run. Anything a listener marks
            // during the notice goes into the next one.
            var areas = pending.ToArray();
            pending.Clear();
            // A listener that throws is logged and not passed on. Listeners later in the
            // invocation list do not run for this notice.
            try { Changed?.Invoke(areas); }
            catch (Exception e) {
                PassiveTree.Plugin.Log?.LogWarning("[API] a Changed listener threw: " + e.Message);
            }
        }

        internal static readonly System.Collections.Generic.Dictionary<string, string> hosts =
            new System.Collections.Generic.Dictionary<string, string>();
        internal static string HostOf(string part) =>
            hosts.TryGetValue(part, out var o) ? o : null;
        internal static void SetHost(string part, string owner)
        {
            // Null or empty removes the host, so HostOf gives null again.
            if (string.IsNullOrEmpty(owner)) hosts.Remove(part);
            else hosts[part] = owner;
            PassiveTree.Plugin.Log?.LogInfo(
                "[API] " + part + (owner == null ? " drawn by Path of Selnotix again" : " is drawn by " + owner));
            // Every host change is reported under "host", not under the part's own name.
            Mark("host");
        }
    }

    /// <summary>Translated text for the pieces this mod draws.</summary>
    public static class Texts
    {
        /// <summary>The translated string for the key, or the English.</summary>
        public static string Get(string key, string english) => PassiveTree.L.Id(key, english);
    }

    /// <summary>Storage cells offered by other mods.</summary>
    public static class Storage
    {
        /// <summary>
        /// A contract number for storage providers, kept apart from ApiVersion.
        /// </summary>
        public const int Contract = 1;

        public static IReadOnlyList<string> Cells => PassiveTree.Gear.Cells.StorageCells;

        /// <summary>Offer a storage provider.</summary>
        public static string Register(IStorageProvider provider) => PassiveTree.Gear.Cells.Register(provider);

        public static void Unregister(IStorageProvider provider) => PassiveTree.Gear.Cells.Unregister(provider);

        /// <summary>The id of the provider being asked, or null when none is.</summary>
        public static string ProviderId => PassiveTree.Gear.Cells.ProviderId;

        public static bool Suspended => PassiveTree.Gear.Cells.Suspended;

        /// <summary>What a mod says when its own data behind a cell has moved.</summary>
        public static void Changed(string cell) => PassiveTree.Gear.Cells.ChangedByProvider(cell);

        /// <summary>Whether the cell's item stays put when the player dies.</summary>
        public static bool KeptOnDeath(Player player, string cell) => PassiveTree.Gear.Cells.KeptOnDeath(player, cell);

        /// <summary>Whether what the cell holds counts for nothing towards weight.</summary>
        public static bool Weightless(Player player, string cell) => PassiveTree.Gear.Cells.Weightless(player, cell);

        /// <summary>
        /// Equipment.BackpackRows does not include these rows.
        /// </summary>
        public static int ExtraRows => Rows.Extra;
    }

    /// <summary>One affix on a tree node.</summary>
    public sealed class TreeAffix
    {
        /// <summary>The stat the affix changes, for example "damage".</summary>
        public string Stat { get; internal set; }

        public float Value { get; internal set; }

        public string Form { get; internal set; }

        public IReadOnlyList<string> Chips { get; internal set; }

        public string Text { get; internal set; }
    }

    /// <summary>
    /// One choice on a node with a choice to make.
    /// </summary>
    public sealed class TreeOption
    {
        public string Id { get; internal set; }
        public string Name { get; internal set; }
        public string Description { get; internal set; }
        public IReadOnlyList<TreeAffix> Affixes { get; internal set; }
    }

    /// <summary>One node in a tree.</summary>
    public sealed class TreeNode
    {
        internal Func<bool> taken;
        internal Func<Sprite> icon;

        public string Id { get; internal set; }
        public string Name { get; internal set; }
        public string Description { get; internal set; }

        public string Kind { get; internal set; }
        public string Category { get; internal set; }
        public IReadOnlyList<string> Tags { get; internal set; }

        public float X { get; internal set; }
        public float Y { get; internal set; }

        /// <summary>Ids of the nodes a line runs to.</summary>
        public IReadOnlyList<string> Links { get; internal set; }

        public IReadOnlyList<TreeAffix> Affixes { get; internal set; }

        public IReadOnlyList<TreeOption> Options { get; internal set; }

        public bool Start { get; internal set; }
        public bool Unavailable { get; internal set; }

        /// <summary>Asked afresh on every read.</summary>
        public bool Taken => taken != null && taken();

        public Sprite Icon => icon?.Invoke();
    }

    /// <summary>A tree, read fresh on every read of <see cref="Nodes"/>.</summary>
    public sealed class TreeInfo
    {
        internal Func<IReadOnlyList<TreeNode>> read;
        internal Func<int> points;

        public string Id { get; internal set; }
        public string Title { get; internal set; }

        public bool Custom { get; internal set; }

        /// <summary>
        /// Every read calls the delegate again, so a caller who walks the nodes several times
        /// should keep the list once.
        /// </summary>
        public IReadOnlyList<TreeNode> Nodes => read();

        public int FreePoints => points();

        /// <summary>
        /// Each call does a fresh Nodes read; a null id gives null without reading.
        /// </summary>
        public TreeNode Node(string id) => id == null ? null
            : Nodes.FirstOrDefault(n => n.Id == id);
    }

    /// <summary>A node a mod adds to a tree of its own.</summary>
    public sealed class CustomNode
    {
        public string Id;
        public string Name, Description;
        public CustomNodeKind Kind = CustomNodeKind.Small;

        public float X, Y;

        /// <summary>Ids of the nodes a line runs to.</summary>
        public List<string> Links = new List<string>();

        public List<AttributeRow> Rows = new List<AttributeRow>();

        public Sprite Icon;
    }

    /// <summary>A tree of a mod's own.</summary>
    public sealed class CustomTree
    {
        public string Id;
        public string Title;
        /// <summary>
        /// A CustomTree's Points corresponds to TreeInfo.FreePoints.
        /// </summary>
        public Func<int> Points;

        public Func<string, bool> CanTake;

        public Func<string, string> Footnote;

        public List<CustomNode> Nodes = new List<CustomNode>();
    }
}
