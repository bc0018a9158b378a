/*
 * Presents the main skill tree, the craft tree and trees registered by other mods as uniform
 * TreeInfo and TreeNode snapshots and JSON. It also manages taking and returning nodes in the
 * registered trees. Registered trees sit in a static list in registration order, and a hidden set
 * decides which get a button. A custom tree's taken nodes are stored as a comma-joined string in
 * the local player's m_customData under "pov.tree." plus the tree id, which is why ids may not
 * contain commas. Take and GiveBack first pass their Can check, then save and Fire, which
 * recomputes stats, notifies listeners and marks "trees".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PassiveTree;
using PassiveTree.UI;
using UnityEngine;

namespace Selnotix.Api
{
    /// <summary>Древо игрока, ремесла и свои древа других модов: чтение, регистрация, взятие нод.</summary>
    public static class Trees
    {
        /// <summary>
        /// Reserved ids; Register refuses a custom tree using either.
        /// </summary>
        public const string Main = "main", Craft = "craft";
        internal const int MaxButtons = 4;

        /// <summary>
        /// Registration order here fixes both the order in All and which trees get one of the
        /// MaxButtons buttons.
        /// </summary>
        static readonly List<CustomTree> custom = new List<CustomTree>();
        /// <summary>
        /// Ids whose button is hidden; Unregister clears the entry.
        /// </summary>
        static readonly HashSet<string> hidden = new HashSet<string>();

        /// <summary>
        /// Main and craft always come first, then custom trees in registration order; each access
        /// builds new TreeInfo objects.
        /// </summary>
        public static IReadOnlyList<TreeInfo> All =>
        new List<TreeInfo> { Get(Main), Get(Craft) }.Concat(custom.Select(t => Get(t.Id))).ToList();

        #region древо целиком

        /// <summary>
        /// Unknown ids give null; nodes and points are supplied as delegates, so each call of them
        /// reads the current state.
        /// </summary>
        public static TreeInfo Get(string id)
        {
            if (id == Main) return new TreeInfo { Id = Main, Title = L.Id("ui.crafttree.skill-tree", "Skill tree"),
                read = MainNodes, points = () => Progress.Current?.AvailablePoints ?? 0 };

            if (id == Craft) return new TreeInfo { Id = Craft, Title = L.Id("ui.crafttree.craft-tree", "Craft tree"),
                read = CraftNodes, points = () => Progress.Current?.Craft?.Available ?? 0 };

            var t = Find(id);
            // Title falls back to the id when the tree gives none.
            return t == null ? null : new TreeInfo { Id = t.Id, Title = t.Title ?? t.Id, Custom = true,
                read = () => CustomNodes(t), points = () => FreePoints(t) };
        }

        static IReadOnlyList<TreeNode> MainNodes()
        {
            var l = new List<TreeNode>(Tree.Nodes.Count);
            foreach (var n in Tree.Nodes.Values)
            {
                // Class nodes are skipped here; Ascendancies exposes them per subclass.
                if (ClassTrees.IsClassNode(n)) continue;
                var id = n.Id;
                // The id is copied so the lambda captures only the string.
                l.Add(Info(n, () => Progress.Current != null && Progress.Current.IsAllocated(id)));
            }
            return l;
        }

        static IReadOnlyList<TreeNode> CraftNodes()
        {
            // Loads the craft tree on first use.
            if (!CraftTree.Loaded) CraftTree.Load();
            var l = new List<TreeNode>();
            foreach (var n in CraftTree.SearchNodes.Values)
            {
                var id = n.Id;
                l.Add(Info(n, () => Progress.Current?.Craft?.Taken.Contains(id) == true));
            }
            return l;
        }

        // taken и icon ленивые.
        internal static TreeNode Info(Node n, Func<bool> taken, IEnumerable<string> links = null, bool start = false) => new TreeNode
        {
            Id = n.Id, Name = Plain(Safe(() => n.Title) ?? n.Name ?? ""),
            Description = Plain(Safe(() => n.Description) ?? n.Extra ?? ""),
            Kind = n.Size.ToString().ToLowerInvariant(), Category = n.Category ?? "",
            Tags = n.Tags != null ? n.Tags.ToList() : new List<string>(),
            X = n.Pos.x, Y = n.Pos.y, Links = (links ?? n.Links ?? new List<string>()).ToList(),
            Affixes = Rows(n.Mods),
            Options = n.Options != null ? n.Options.Select(o => new TreeOption
            {
                Id = o.Id ?? "", Name = Plain(Safe(() => o.Title) ?? o.Name ?? ""),
                Description = Plain(Safe(() => o.Text) ?? o.Extra ?? ""), Affixes = Rows(o.Mods)
            }).ToList() : new List<TreeOption>(),
            Start = start || n.Size == NodeSize.Root, Unavailable = n.Broken || (n.Empty && n.Size != NodeSize.Small),
            taken = taken, icon = () => UiKit.NodeIcon(n)
        };

        /// <summary>
        /// Any exception from a getter becomes null, so Info falls back to Name or Extra instead of
        /// failing.
        /// </summary>
        static string Safe(Func<string> f) { try { return f(); } catch (Exception) { return null; } }

        /// <summary>
        /// Removes everything between angle brackets, e.g. "&lt;b&gt;Fire&lt;/b&gt; resist" becomes
        /// "Fire resist"; null or empty gives "".
        /// </summary>
        internal static string Plain(string s) => string.IsNullOrEmpty(s) ? "" : System.Text.RegularExpressions.Regex.Replace(s, "<[^>]+>", "");

        /// <summary>
        /// A null mod list gives an empty list; forms other than Flat, Inc and More are written as
        /// "native", and Text is "" if describing the mod throws.
        /// </summary>
        static IReadOnlyList<TreeAffix> Rows(List<Mod> mods)
        {
            var l = new List<TreeAffix>();
            if (mods == null) return l;
            foreach (var m in mods) l.Add(new TreeAffix
            {
                Stat = m.Key.ToString(), Value = m.Value,
                Form = m.Form == Form.Flat ? "flat" : m.Form == Form.Inc ? "increased" : m.Form == Form.More ? "more" : "native",
                Chips = m.Overs != null ? m.Overs.Select(o => o.ToString()).ToList() : new List<string>(),
                Text = Plain(Safe(() => StatText.DescribeMod(m)) ?? "")
            });
            return l;
        }

        // JSON ручками.
        public static string ToJson(string id)
        {
            // An unknown id yields an empty string, not JSON.
            var t = Get(id);
            if (t == null) return "";
            var sb = new System.Text.StringBuilder();
            sb.Append("{\"id\":"); Str(sb, t.Id); sb.Append(",\"title\":"); Str(sb, t.Title);
            sb.Append(",\"nodes\":"); Json(sb, t.Nodes);
            return sb.Append('}').ToString();
        }

        /// <summary>
        /// Expects Tags, Links, Affixes and Options to be non-null, which Info and CustomNodes both
        /// ensure.
        /// </summary>
        internal static void Json(System.Text.StringBuilder sb, IEnumerable<TreeNode> nodes)
        {
            sb.Append('[');
            bool first = true;
            foreach (var n in nodes)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append("{\"id\":"); Str(sb, n.Id);
                sb.Append(",\"name\":"); Str(sb, n.Name);
                sb.Append(",\"description\":"); Str(sb, n.Description);
                sb.Append(",\"kind\":"); Str(sb, n.Kind);
                sb.Append(",\"category\":"); Str(sb, n.Category);
                sb.Append(",\"tags\":"); Strs(sb, n.Tags);
                sb.Append(",\"x\":").Append(Num(n.X)).Append(",\"y\":").Append(Num(n.Y));
                sb.Append(",\"links\":"); Strs(sb, n.Links);
                sb.Append(",\"start\":").Append(n.Start ? "true" : "false");
                sb.Append(",\"unavailable\":").Append(n.Unavailable ? "true" : "false");
                sb.Append(",\"affixes\":"); Json(sb, n.Affixes);
                sb.Append(",\"options\":[");
                // Options are written inline with the same field set as a node minus position,
                // links and flags.
                for (int i = 0; i < n.Options.Count; i++)
                {
                    var o = n.Options[i];
                    if (i > 0) sb.Append(',');
                    sb.Append("{\"id\":"); Str(sb, o.Id);
                    sb.Append(",\"name\":"); Str(sb, o.Name);
                    sb.Append(",\"description\":"); Str(sb, o.Description);
                    sb.Append(",\"affixes\":"); Json(sb, o.Affixes);
                    sb.Append('}');
                }
                sb.Append("]}");
            }
            sb.Append(']');
        }

        static void Json(System.Text.StringBuilder sb, IReadOnlyList<TreeAffix> rows)
        {
            sb.Append('[');
            for (int i = 0; i < rows.Count; i++)
            {
                var r = rows[i];
                if (i > 0) sb.Append(',');
                sb.Append("{\"stat\":"); Str(sb, r.Stat);
                sb.Append(",\"value\":").Append(Num(r.Value));
                sb.Append(",\"form\":"); Str(sb, r.Form);
                sb.Append(",\"chips\":"); Strs(sb, r.Chips);
                sb.Append(",\"text\":"); Str(sb, r.Text);
                sb.Append('}');
            }
            sb.Append(']');
        }

        /// <summary>
        /// Invariant culture with up to five decimals and no trailing zeros: 2f gives "2", 1.5f
        /// gives "1.5", 0.1234567f gives "0.12346".
        /// </summary>
        internal static string Num(float v) => v.ToString("0.#####", System.Globalization.CultureInfo.InvariantCulture);

        internal static void Strs(System.Text.StringBuilder sb, IEnumerable<string> l)
        {
            sb.Append('[');
            bool first = true;
            foreach (var s in l) { if (!first) sb.Append(','); first = false; Str(sb, s); }
            sb.Append(']');
        }

        internal static void Str(System.Text.StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s ?? "")
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default: if (c < 32) sb.Append("\\u").Append(((int)c).ToString("x4")); else sb.Append(c); break;
                }
            sb.Append('"');
        }
        #endregion

        #region свои древа

        /// <summary>
        /// Arguments are tree id, node id and whether the node was taken (true from Take, false
        /// from GiveBack).
        /// </summary>
        public static event Action<string, string, bool> NodeChanged;

        internal static CustomTree Find(string id) => id == null ? null : custom.Find(t => t.Id == id);
        /// <summary>
        /// Only the first MaxButtons visible trees in registration order get a button; later ones
        /// have none until an earlier one is hidden or removed.
        /// </summary>
        internal static IEnumerable<CustomTree> Buttons => custom.Where(t => !hidden.Contains(t.Id)).Take(MaxButtons);

        /// <summary>
        /// On a failed check it logs the reason and returns false without adding anything; on
        /// success it refreshes tabs and marks "trees".
        /// </summary>
        public static bool Register(CustomTree tree)
        {
            var why = Invalid(tree);
            if (why != null) { Plugin.Log?.LogWarning($"[API] Trees.Register{(tree != null && tree.Id != null ? " " + tree.Id : "")}: {why}"); return false; }
            custom.Add(tree);
            Changed(tree.Id);
            return true;
        }

        static string Invalid(CustomTree t)
        {
            // A comma would break the comma-joined storage format.
            if (t == null || string.IsNullOrEmpty(t.Id) || t.Id.Contains(",")) return "the id is empty or has a comma";
            if (t.Id == Main || t.Id == Craft || Find(t.Id) != null) return "the id is taken";
            if (t.Points == null) return "Points is not set";
            if (t.Nodes == null || t.Nodes.Count == 0) return "no nodes";
            var ids = new HashSet<string>();
            // HashSet.Add returning false catches a repeated node id.
            foreach (var n in t.Nodes)
                if (n == null || string.IsNullOrEmpty(n.Id) || n.Id.Contains(",") || !ids.Add(n.Id))
                    return $"a node id is empty, has a comma or repeats: {(n != null ? n.Id : null)}";
            // Links are checked only after every id is collected, so a node may link to one listed
            // later.
            foreach (var n in t.Nodes)
                if (n.Links != null)
                    foreach (var l in n.Links)
                        if (!ids.Contains(l)) return $"a link to no node: {n.Id} -> {l}";
            if (!t.Nodes.Any(n => n.Kind == CustomNodeKind.Start)) return "no Start node";
            // Every row must parse now; AddStats and ModsOf later skip rows silently.
            foreach (var n in t.Nodes)
                if (n.Rows != null)
                    foreach (var r in n.Rows)
                        if (!Attributes.Parse(r, out _, out var bad)) return $"{n.Id}: {bad}";
            return null;
        }

        /// <summary>Снять своё древо. Свои ноды в игроке остаются.</summary>
        public static void Unregister(string id)
        {
            // The player's stored entry is kept, so registering the same id again brings back the
            // taken nodes that still exist.
            var t = Find(id);
            if (t == null) return;
            // The window first leaves the tree if it is showing it, then the tree is removed.
            if (TreeWindow.Instance != null) TreeWindow.Instance.LeaveCustom(id);
            custom.Remove(t); hidden.Remove(id);
            Changed(id);
        }

        /// <summary>Показать или спрятать кнопку своего древа; кнопок не больше MaxButtons.</summary>
        public static void ShowButton(string id, bool show)
        {
            if (Find(id) == null) return;
            // Hiding a tree that is open in the window leaves it; showing is allowed even when
            // MaxButtons are already visible, but Buttons still takes only the first four.
            if (!show && TreeWindow.Instance != null) TreeWindow.Instance.LeaveCustom(id);
            if (show) hidden.Remove(id); else hidden.Add(id);
            Changed(id);
        }

        public static void Open(string id)
        {
            var w = TreeWindow.Instance;
            if (w == null) return;
            // Main and craft go through OpenTree with a craft flag; an unknown custom id is
            // ignored.
            if (id == Main || id == Craft) { w.OpenTree(id == Craft); return; }
            if (Find(id) != null) w.OpenCustom(id);
        }

        /// <summary>
        /// Refreshes the window's custom tabs when a window exists and marks "trees" through
        /// Pov.Mark.
        /// </summary>
        static void Changed(string id) { TreeWindow.Instance?.RefreshCustomTabs(); Pov.Mark("trees"); }
        static string Key(string id) => "pov.tree." + id;

        public static IReadOnlyCollection<string> Taken(string id)
        {
            var p = Player.m_localPlayer; var t = Find(id);
            // Empty when there is no local player, the tree is unknown, nothing is stored or the
            // stored string is empty.
            if (p == null || t == null || !p.m_customData.TryGetValue(Key(id), out var s) || s.Length == 0)
                return new List<string>();
            // Stale ids are dropped, e.g. stored "a,b,x" for a tree with nodes a and b gives [a,
            // b]; start nodes are never stored here.
            return s.Split(',').Where(x => t.Nodes.Exists(n => n.Id == x)).ToList();
        }

        public static bool IsTaken(string id, string node)
        {
            var n = Node(Find(id), node);
            // Start nodes count as taken without being stored.
            return (n != null && n.Kind == CustomNodeKind.Start) || Taken(id).Contains(node);
        }

        internal static CustomNode Node(CustomTree t, string id) => t == null ? null : t.Nodes.Find(n => n.Id == id);
        internal static int FreePoints(CustomTree t)
        {
            // Free points are Points() minus taken nodes, floored at 0: Points 3 with 5 taken
            // gives 0. A throwing Points is logged and gives 0.
            try { return Math.Max(0, t.Points() - Taken(t.Id).Count); }
            catch (Exception e) { Plugin.Log?.LogWarning($"[API] {t.Id} Points: {e.Message}"); return 0; }
        }

        /// <summary>
        /// Links count in both directions: yields the node's own links and the id of every node
        /// that links to it, possibly twice, so CustomNodes applies Distinct.
        /// </summary>
        internal static IEnumerable<string> Neighbours(CustomTree t, string id)
        {
            foreach (var n in t.Nodes)
                if (n.Id == id && n.Links != null) { foreach (var l in n.Links) yield return l; }
                else if (n.Links != null && n.Links.Contains(id)) yield return n.Id;
        }

        /// <summary>
        /// A start node is held even though it is never stored.
        /// </summary>
        static bool Held(CustomTree t, HashSet<string> taken, string id) =>
            taken.Contains(id) || Node(t, id)?.Kind == CustomNodeKind.Start;

        /// <summary>Взять можно: связана со взятой (или со стартом), есть очко и пускает своё условие.</summary>
        public static bool CanTake(string id, string node)
        {
            var t = Find(id); var n = Node(t, node);
            // Start nodes cannot be taken because they are always held.
            if (n == null || Player.m_localPlayer == null || n.Kind == CustomNodeKind.Start) return false;
            var taken = new HashSet<string>(Taken(id));
            // Example: start S links to A, A is free and one point is left; S is held, so the
            // tree's own CanTake callback decides.
            if (taken.Contains(node) || FreePoints(t) <= 0 || !Neighbours(t, node).Any(o => Held(t, taken, o))) return false;
            // A throwing callback is logged and refuses the take.
            try { return t.CanTake == null || t.CanTake(node); }
            catch (Exception e) { Plugin.Log?.LogWarning($"[API] {id} CanTake: {e.Message}"); return false; }
        }

        public static bool Take(string id, string node)
        {
            if (!CanTake(id, node)) return false;
            // Building from Taken means stale ids are dropped when the list is saved.
            var l = Taken(id).ToList(); l.Add(node);
            Save(id, l);
            Fire(id, node, true);
            return true;
        }

        /// <summary>Возврат: связность, начиная от стартов. Снять середину, отрезающую остальное, — нельзя.</summary>
        public static bool CanGiveBack(string id, string node)
        {
            var t = Find(id);
            if (t == null || Player.m_localPlayer == null) return false;
            var left = new HashSet<string>(Taken(id));
            // False when the node is not stored as taken, so start nodes can never be given back.
            if (!left.Remove(node)) return false;
            // Breadth-first search from every start node through the nodes still taken; the return
            // is allowed only if each of them stays reachable.
            var reached = new HashSet<string>(t.Nodes.Where(n => n.Kind == CustomNodeKind.Start).Select(n => n.Id));
            var q = new Queue<string>(reached);
            while (q.Count > 0)
            {
                foreach (var n in Neighbours(t, q.Dequeue()))
                    if (left.Contains(n) && reached.Add(n)) q.Enqueue(n);
            }
            // Example: chain S-A-B with A and B taken; removing A strands B and gives false, while
            // removing B gives true.
            return left.All(reached.Contains);
        }

        public static bool GiveBack(string id, string node)
        {
            if (!CanGiveBack(id, node)) return false;
            var l = Taken(id).ToList(); l.Remove(node);
            Save(id, l);
            Fire(id, node, false);
            return true;
        }

        /// <summary>
        /// Needs a local player; both callers reach this only after their Can check has confirmed
        /// one.
        /// </summary>
        static void Save(string id, List<string> l) =>
            Player.m_localPlayer.m_customData[Key(id)] = string.Join(",", l);

        static void Fire(string id, string node, bool on)
        {
            // Stats are recomputed before listeners are told, and a throwing listener is logged
            // instead of rethrown.
            Progress.Current?.RecomputeStats();
            try { NodeChanged?.Invoke(id, node, on); }
            catch (Exception e) { Plugin.Log?.LogWarning("[API] a NodeChanged listener threw: " + e.Message); }
            Pov.Mark("trees");
        }
        #endregion

        #region статы

        // На тех же присадках, что древо игрока.
        internal static void AddStats(StatSet target, Player p)
        {
            // Only the local player gets custom-tree stats, since taken nodes are read from that
            // player's data.
            if (target == null || p == null || p != Player.m_localPlayer) return;
            foreach (var t in custom)
                foreach (var s in Taken(t.Id))
                {
                    var n = Node(t, s);
                    if (n != null && n.Rows != null)
                        foreach (var r in n.Rows) if (Attributes.Parse(r, out var m, out _)) target.AddAll(new[] { m });
                }
        }
        #endregion

        #region строки как в дереве

        /// <summary>Строки ноды текстом, как в древе, не сырые ключи.</summary>
        internal static string RowsText(CustomNode n) => n?.Rows == null ? ""
            : string.Join("\n", n.Rows.Select(r => Attributes.Parse(r, out var m, out _) ? StatText.DescribeMod(m) : "").Where(s => s.Length > 0));

        /// <summary>
        /// Parses rows the same way as AddStats, so the displayed affixes match the applied stats.
        /// </summary>
        static List<Mod> ModsOf(CustomNode n)
        {
            var l = new List<Mod>();
            if (n.Rows != null) foreach (var r in n.Rows) if (Attributes.Parse(r, out var m, out _)) l.Add(m);
            return l;
        }

        // ── картина, как у Trees.Info ────────────────

        static IReadOnlyList<TreeNode> CustomNodes(CustomTree t) => t.Nodes.Select(n => new TreeNode
        {
            Id = n.Id, Name = n.Name ?? n.Id, Description = n.Description ?? "",
            Kind = n.Kind.ToString().ToLowerInvariant(), Category = "", Tags = new List<string>(),
            X = n.X, Y = n.Y, Links = Neighbours(t, n.Id).Distinct().ToList(),
            Affixes = Rows(ModsOf(n)), Options = new List<TreeOption>(),
            Start = n.Kind == CustomNodeKind.Start,
            taken = () => IsTaken(t.Id, n.Id), icon = () => n.Icon
        }).ToList();

        #endregion
    }
}
