using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree;

/// <summary>The passive tree data: nodes, modifiers and where everything sits on the canvas.</summary>
public static class Tree
{
    public const string RootId = "root";

    // ===== The canvas =====
    private const float R_HUB = 190f;
    /// <summary>
    /// Ring radii step by 420 outward from R1, so each ring is 420 units beyond the previous one.
    /// </summary>
    private const float R1 = 560f;
    private const float R2 = 980f;
    private const float R3 = 1400f;
    private const float R4 = 1820f;
    private const float R5 = 2240f;
    private const float R6 = 2660f;
    /// <summary>
    /// Spur and keystone radii sit between the last ring (2660) and the caption radius (3120), so
    /// they are drawn outside every ring but inside the captions.
    /// </summary>
    private const float R_SPUR1 = 2760f;
    private const float R_SPUR2 = 2860f;
    private const float R_KEY = 2970f;
    private const float R_CAP = 3120f;           // captions sit beyond the last ring

    public static readonly Dictionary<string, Node> Nodes = new();

    private static readonly float[] ClassicRings = { R_HUB, R1, R2, R3, R4, R5, R6 };
    /// <summary>
    /// Starts as the classic ring set; reassignable, so it may point at another array after a
    /// different layout is built.
    /// </summary>
    public static float[] RingRadii = ClassicRings;

    public static List<(Branch, float)> Captions = new();
    public static List<float> Dividers = new();

    /// <summary>Links that are kept in the graph but not drawn.</summary>
    public static readonly HashSet<string> HiddenLinks = new();

    /// <summary>Control-point offsets of bent links, by link key.</summary>
    public static readonly Dictionary<string, Vector2> LinkCurve = new();

    /// <summary>The layout that was actually built last.</summary>
    public static TreeLayout Built = TreeLayout.Classic;

    /// <summary>Ids of every portal node, in ordinal order.</summary>
    public static readonly List<string> Portals = new();

    public static float CaptionRadius = R_CAP;

    /// <summary>Set to preview another layout (debug console only). Null — the saved choice is used.</summary>
    public static TreeLayout? Force;

    /// <summary>Test mode (debug console): gates don't ask for a path oath and the second step
    /// isn't enforced, so every package and portal cluster can be reached.</summary>
    public static bool FreeGates;

    /// <summary>Bumped whenever content changes in a way that should RE-ASK players about nodes
    /// they already allocated.</summary>
    public const int ContentVersion = 5;

    /// <summary>A link's identity, independent of who is A and who is B.</summary>
    public static string LinkKey(string a, string b) => string.CompareOrdinal(a, b) < 0 ? a + "|" + b : b + "|" + a;

    /// <summary>Bend one link's wire away from the straight line by a control-point offset.
    /// Nothing bent = identical to before.</summary>
    public static void Curve(string a, string b, Vector2 controlOffset)
    {
        if (controlOffset.sqrMagnitude > 0.01f) LinkCurve[LinkKey(a, b)] = controlOffset;
    }

    public static Vector2 CurveOf(string a, string b)
    {
        return LinkCurve.TryGetValue(LinkKey(a, b), out var v) ? v : Vector2.zero;
    }

    /// <summary>Take one wire off the screen (its two ends remember each other,
    /// so the connector and the tags keep working).</summary>
    public static void Hide(string a, string b) => HiddenLinks.Add(LinkKey(a, b));

    /// <summary>Cut a link for good: both ends forget each other. Returns false when the nodes
    /// or the wire aren't there. Unlike Hide(), this changes the graph itself.</summary>
    public static bool Disconnect(string a, string b)
    {
        if (!Nodes.TryGetValue(a, out var na) || !Nodes.TryGetValue(b, out var nb)) return false;
        // The result reflects only a's side; b's side is cleaned regardless, so a half-linked pair
        // is still fully cut.
        bool removed = na.Links.Remove(b);
        nb.Links.Remove(a);
        LinkCurve.Remove(LinkKey(a, b));
        return removed;
    }

    /// <summary>Remove a node and disconnect it from the rest.</summary>
    public static bool RemoveNode(string id)
    {
        if (!Nodes.TryGetValue(id, out var node)) return false;
        // Iterates over a copy because Disconnect removes from node.Links while this loop runs.
        foreach (var k in new List<string>(node.Links)) Disconnect(id, k);
        Nodes.Remove(id);
        return true;
    }

    public static void Reset()
    {
        Nodes.Clear();
        HiddenLinks.Clear();
        LinkCurve.Clear();
        baseMods.Clear();
        baseOptions.Clear();
        Portals.Clear();
    }

    public static bool HasBase => baseMods.Count > 0;

    /// <summary>
    /// Retakes the stock snapshot from the current node values, so anything already scaled or
    /// edited becomes the new stock.
    /// </summary>
    internal static void Resnapshot() => SnapshotBase();

    // ==== Central portal hub ====
    public static void FindPortals()
    {
        Portals.Clear();
        foreach (var n in Nodes.Values)
            if (n.Size == NodeSize.Portal) Portals.Add(n.Id);
        // Ordinal sort gives the portals a stable order that does not depend on dictionary
        // enumeration or culture.
        Portals.Sort(StringComparer.Ordinal);

    }

    // ==== Power scaling ====

    /// <summary>What each node grants at full strength, captured right after Build and before any scaling
    /// or debug change — Reapply puts all of these back.</summary>
    private static readonly Dictionary<string, Mod[]> baseMods = new();
    /// <summary>
    /// Per node, one mod array per option, index-aligned with node.Options.
    /// </summary>
    private static readonly Dictionary<string, Mod[][]> baseOptions = new();

    /// <summary>Grants that aren't measured in power at all — on/off flags and counts.
    /// Scaling any of them would either corrupt the value or conjure an effect that was never there.</summary>
    private static readonly Stat[] NotScaled = { Stat.DoubleJump, Stat.Glide, Stat.SafeFall, Stat.UnarmedGather, Stat.UnarmedToolTier, Stat.ExtraProjectiles, Stat.ProjectilePierce, Stat.ProjectileChain, Stat.ProjectileBounce };

    /// <summary>Copy every node's and option's current mods as the stock values.</summary>
    private static void SnapshotBase()
    {
        baseMods.Clear();
        baseOptions.Clear();
        foreach (var node in Nodes.Values)
        {
            // ToArray copies the list, so later in-place edits to node.Mods do not alter the
            // snapshot.
            baseMods[node.Id] = node.Mods.ToArray();
            if (node.Options != null)
            {
                var opts = new Mod[node.Options.Count][];
                for (int i = 0; i < node.Options.Count; i++) opts[i] = node.Options[i].Mods.ToArray();
                baseOptions[node.Id] = opts;
            }
        }
    }

    /// <summary>Restore the stock values, re-mark broken nodes, apply changed values and sockets,
    /// then scale by the given power.</summary>
    public static void Reapply(float power)
    {
        // Nodes without a snapshot (added after SnapshotBase) keep their current mods and broken
        // flag.
        foreach (var node in Nodes.Values)
        {
            if (baseMods.TryGetValue(node.Id, out var stock))
            {
                node.Mods.Clear();
                node.Mods.AddRange(stock);
                node.Broken = false; // wire breaks are re-derived below
                // Option mods are restored only when the option count still matches the snapshot;
                // otherwise indexes would pair the wrong options.
                if (node.Options != null && baseOptions.TryGetValue(node.Id, out var stockOpts) && stockOpts.Length == node.Options.Count)
                {
                    for (int i = 0; i < stockOpts.Length; i++) { node.Options[i].Mods.Clear(); node.Options[i].Mods.AddRange(stockOpts[i]); node.Options[i].Broken = false; }
                }
            }
        }
        // Broken flags are cleared above and set again here, so a node unmarked remotely stops
        // being broken.
        foreach (var node in Nodes.Values) if (TreeRemote.MarkedBroken(node.Id)) node.Broken = true;
        // Order matters: value overrides and socket emptying run on the restored stock, and power
        // scaling runs last on the result.
        TreeValues.Apply();
        EmptySockets();
        ApplyPower(power);
    }

    /// <summary>Socket nodes start empty: no options, mods or icon.</summary>
    private static void EmptySockets()
    {
        foreach (var node in Nodes.Values)
            if (node.Size == NodeSize.Socket) { node.Options = null; node.Mods.Clear(); node.Icon = null; node.DefaultChoice = 0; }
    }

    /// <summary>Whether the node is a portal.</summary>
    public static bool IsPortal(string id) => Nodes.TryGetValue(id, out var n) && n != null && n.Size == NodeSize.Portal;

    /// <summary>What a node's wires go to — declared links, then (for portals) every other portal.</summary>
    public static IEnumerable<string> Around(Node? n)
    {
        if (n == null) yield break;
        foreach (var k in n.Links) yield return k;
        if (n.Size != NodeSize.Portal) yield break;
        // Portals connect to every other portal implicitly, without stored links; a node never
        // yields itself.
        foreach (var p in Portals) if (p != n.Id) yield return p;
    }

    /// <summary>The root's neighbours — the gates into each package.</summary>
    public static IEnumerable<string> Gates => Nodes.TryGetValue(RootId, out var root) ? root.Links : new List<string>();
    /// <summary>
    /// Without a root node nothing counts as a gate.
    /// </summary>
    public static bool IsGate(string id) => Nodes.TryGetValue(RootId, out var root) && root.Links.Contains(id);

    public static Color BranchColor(Branch b) => b switch
    {
        Branch.Melee => new Color(0.90f, 0.33f, 0.28f),
        Branch.Defense => new Color(0.56f, 0.66f, 0.88f),
        Branch.Survival => new Color(0.66f, 0.80f, 0.32f),
        Branch.Building => new Color(0.93f, 0.72f, 0.30f),
        Branch.Gathering => new Color(0.45f, 0.78f, 0.40f),
        Branch.Exploration => new Color(0.30f, 0.74f, 0.82f),
        Branch.Ranged => new Color(0.95f, 0.58f, 0.25f),
        Branch.Magic => new Color(0.74f, 0.52f, 0.92f),
        Branch.War => new Color(0.91f, 0.35f, 0.27f),
        Branch.Steel => new Color(0.80f, 0.43f, 0.61f),
        Branch.Flesh => new Color(0.85f, 0.68f, 0.32f),
        Branch.Wind => new Color(0.34f, 0.80f, 0.78f),
        Branch.Eitr => new Color(0.68f, 0.50f, 0.95f),
        Branch.Toil => new Color(0.51f, 0.65f, 0.87f),
        _ => new Color(0.96f, 0.85f, 0.60f),
    };

    public static string BranchTitle(Branch b) => L.Id("branch." + b, BranchName(b));

    /// <summary>English caption for a branch — the fallback for
    /// <c>L.Id("branch." + b, Tree.BranchName(b))</c>.</summary>
    public static string BranchName(Branch b) => b switch
    {
        Branch.Melee => "Melee",
        Branch.Defense => "Defence",
        Branch.Survival => "Survival",
        Branch.Building => "Building",
        Branch.Gathering => "Gathering",
        Branch.Exploration => "Exploration",
        Branch.Ranged => "Ranged",
        Branch.Magic => "Magic",
        Branch.War => "Strength",
        Branch.Wind => "Dexterity",
        Branch.Eitr => "Intelligence",
        Branch.Steel => "Intelligence and Strength",
        Branch.Flesh => "Strength and Dexterity",
        Branch.Toil => "Dexterity and Intelligence",
        _ => "Core",
    };

    // ===== Layout helpers =====

    internal static Vector2 P(float r, float deg) => new(r * Mathf.Cos(deg * Mathf.Deg2Rad), r * Mathf.Sin(deg * Mathf.Deg2Rad));

    internal static Node AddNode(string id, string name, NodeSize size, Branch b, Vector2 pos, params (Stat key, float value)[] mods)
    {
        var n = new Node { Id = id, Name = name, Size = size, Branch = b, Pos = pos };
        foreach (var (key, value) in mods) n.Mods.Add(new Mod(key, value, false));
        Nodes[id] = n;
        return n;
    }

    /// <summary>Overload for nodes whose grants are composed rather than known up front:
    /// the caller hands over the finished mods.</summary>
    internal static Node AddNode(string id, string name, NodeSize size, Branch b, Vector2 pos, List<Mod> mods)
    {
        var n = new Node { Id = id, Name = name, Size = size, Branch = b, Pos = pos };
        n.Mods.AddRange(mods);
        Nodes[id] = n;
        return n;
    }

    internal static void Connect(string a, string b) { Link(a, b); }

    private static void Link(string a, string b)
    {
        if (!Nodes[a].Links.Contains(b)) Nodes[a].Links.Add(b);
        if (!Nodes[b].Links.Contains(a)) Nodes[b].Links.Add(a);
    }

    // ===== Power =====

    /// <summary>Scale the tree's values in place. 1.0 reproduces the original figures exactly.</summary>
    public static void ApplyPower(float factor)
    {
        // A factor of 1 returns early so the original figures are kept without float rounding.
        if (Mathf.Approximately(factor, 1f)) return;
        foreach (var node in Nodes.Values)
        {
            for (int i = 0; i < node.Mods.Count; i++)
            {
                var m = node.Mods[i];
                // Only plain, helpful grants are scaled; multipliers and drawbacks stay as they are.
                if (Array.IndexOf(NotScaled, m.Key) >= 0 || m.Value == 0f || m.More || !StatText.Helps(m.Key, m.Value)) continue;
                float scaled = m.Value * factor;
                // Keep every node able to show its effect, however far it is scaled down:
                // not below a sensible minimum of its own unit (1, or 0.01 for % stats).
                float min = Mathf.Min(Mathf.Abs(m.Value), StatText.FormatInfo(m.Key).Item2 ? 0.01f : 1f);
                // Sign of the stock value is kept, so a negative helpful grant stays negative
                // after the floor.
                if (Mathf.Abs(scaled) < min) scaled = Mathf.Sign(m.Value) * min;
                m.Value = scaled;
                node.Mods[i] = m;
            }
        }
    }

    /// <summary>A row declared twice must read as ONE row — otherwise its mods are granted twice and
    /// the stats screen counts it twice. Rows are compared by content, not reference.</summary>
    private static void DropRepeats()
    {
        string Sign(Mod m)
        {
            var s = new System.Text.StringBuilder();
            // "R" formatting keeps every float digit, so values that differ only in late digits
            // are not merged.
            s.Append(m.Key).Append('|').Append(m.Value.ToString("R")).Append('|').Append(m.Form).Append('|')
                .Append(m.More).Append('|').Append(m.Source).Append('|').Append(m.From).Append('|').Append(m.Per.ToString("R"));
            if (m.Overs != null) foreach (var s2 in m.Overs) s.Append('|').Append(s2);
            if (m.Gates != null) foreach (var t in m.Gates) s.Append('|').Append(t.When).Append(':').Append(t.After).Append(':').Append(t.Over).Append(':').Append(t.Threshold.ToString("R"));
            return s.ToString();
        }
        int gone = 0;
        void Clean(List<Mod> rows)
        {
            if (rows == null || rows.Count < 2) return;
            var seen = new HashSet<string>();
            var fresh = new List<Mod>(rows.Count);
            foreach (var m in rows)
            {
                // First occurrence wins; later identical rows are dropped and counted.
                if (seen.Add(Sign(m))) fresh.Add(m);
                else gone++;
            }
            if (fresh.Count != rows.Count) { rows.Clear(); rows.AddRange(fresh); }
        }
        foreach (var n in Nodes.Values)
        {
            Clean(n.Mods);
            if (n.Options != null) foreach (var o in n.Options) Clean(o.Mods);
        }
        if (gone > 0) Plugin.Log?.LogInfo($"[Дерево] снято задвоенных строк: {gone}");
    }

    /// <summary>Every node is tagged with the names of the stats its rows (and its options' rows) touch.
    /// Nodes that already carry topic terms get those names as topic terms too.</summary>
    private static void FillStatTopics()
    {
        foreach (var n in Nodes.Values)
        {
            var add = new List<string>();
            void Want(Stat st)
            {
                foreach (var tag in StatText.Tags(st))
                {
                    var def = StatText.TagName(tag);
                    // Skips tags with no name, tags the node already has, and repeats from other
                    // rows.
                    if (string.IsNullOrEmpty(def) || n.Tags.Contains(def) || add.Contains(def)) continue;
                    add.Add(def);
                }
            }
            foreach (var m in n.Mods) Want(m.Key);
            if (n.Options != null) foreach (var o in n.Options) foreach (var m in o.Mods) Want(m.Key);
            if (add.Count == 0) continue;
            n.Tags.AddRange(add);
            // Nodes with no topic terms are not given any; only existing term lists are extended.
            if (n.TopicTerms.Count > 0)
                foreach (var t in add) if (!n.TopicTerms.Contains(t)) n.TopicTerms.Add(t);
        }
    }

    public static void Build()
    {
        // Building runs only on an empty tree; Reset must be called first to rebuild.
        if (Nodes.Count > 0) return;
        FallenRunes.Forget();
        TreeAreas.Invalidate();
        Masteries.LegacyChoices.Clear();
        Built = TreeLayout.Reforged;
        Captions.Clear();
        Dividers.Clear();
        // Exactly one source builds the nodes; every later step works on what it produced.
        if (TreeRemote.Active) TreeRemote.Build();
        else CleanTree.Build();
        Draft.Apply();
        EmptySockets();
        Masteries.FinalizeMainTree();
        // Repeats are dropped before the snapshot so stock values never hold duplicate rows.
        DropRepeats();
        FillStatTopics();
        FindPortals();
        // Snapshot is taken after sockets are emptied and repeats removed but before power
        // scaling, so Reapply restores unscaled values.
        SnapshotBase();
        foreach (var node in Nodes.Values) if (TreeRemote.MarkedBroken(node.Id)) node.Broken = true;
        TreeValues.Apply();
    }

    /// <summary>Stamp each node with a hash of its name, size, stat keys and options.</summary>
    internal static void Sign()
    {
        // Finalized first so the hash covers the main tree in its final form.
        Masteries.FinalizeMainTree();
        foreach (var n in Nodes.Values)
        {
            int h = 17;
            h = h * 31 + (n.Name ?? "").GetStableHashCode();
            h = h * 31 + (int)n.Size;
            // Mods are sorted by key name, so reordering rows leaves the hash unchanged; only keys
            // count, not values.
            foreach (var m in n.Mods.OrderBy(m => m.Key.ToString()))
            { h = h * 31 + (int)m.Key; }
            if (n.Options != null)
                foreach (var o in n.Options)
                {
                    h = h * 31 + (o.Name ?? "").GetStableHashCode();
                    foreach (var m in o.Mods.OrderBy(m => m.Key.ToString())) h = h * 31 + (int)m.Key;
                }
            n.Sig = h;
        }
    }
}

/// <summary>When the tree is rebuilt in a way old allocations no longer fit, every point is returned once per character.</summary>
internal static class TreeGeneration
{
    /// <summary>
    /// Changing this string makes every character with spent points count as outdated once more.
    /// </summary>
    public const string Current = "newtry-1";
    private const string Key = "pt.treeGeneration";

    private static bool Marked(Player p)
    {
        // A character counts as current only on an exact match with Current; a missing or older
        // marker means not up to date.
        return p?.m_customData != null && p.m_customData.TryGetValue(Key, out var v) && v == Current;
    }

    private static void Mark(Player p)
    {
        if (p?.m_customData != null) p.m_customData[Key] = Current;
    }

    /// <summary>True when the character still holds points from an older tree generation.</summary>
    public static bool Needs(Player p, Progress pr)
    {
        if (p == null || pr == null || Marked(p)) return false;
        // The root is always allocated and costs nothing, so it is ignored.
        bool nodes = pr.Allocated.Any(id => id != "root");
        bool craft = pr.Craft != null && pr.Craft.Taken.Count > 0;
        if (!nodes && !craft)
        {
            // Characters with nothing to refund are marked straight away and never see a refund.
            Mark(p);
            return false;
        }
        return true;
    }

    /// <summary>Return every point and mark the character as up to date.</summary>
    public static void Update(Player p, Progress pr)
    {
        if (p == null || pr == null) return;
        // Counts are taken before the resets, because the resets empty them.
        int nodes = pr.Allocated.Count(id => id != "root");
        int craft = pr.Craft?.Taken.Count ?? 0;
        pr.ResetTreeFree();
        pr.Craft?.Respec();
        // Marked after the refund, so a repeated call with the same generation is turned away by
        // Needs.
        Mark(p);
        Plugin.Log?.LogInfo(string.Format("[Дерево] новое поколение {0}: снято узлов {1} + ремесло {2}, очки возвращены", Current, nodes, craft));
        p.Message(MessageHud.MessageType.Center, string.Format(L.Id("ui.tree-generation.done", "Tree updated: all points returned ({0} + {1} craft)"), nodes, craft));
    }
}
