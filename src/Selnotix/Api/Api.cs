using System;
using System.Collections.Generic;
using System.Linq;
using PassiveTree;
using PassiveTree.Gear;
using UnityEngine;

namespace Selnotix.Api
{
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

        /// <summary>True when this is a preview build.</summary>
        public static bool IsPreview => PreviewBuild.On;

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
