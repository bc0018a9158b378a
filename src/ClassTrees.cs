/*
 * Loads class skill-tree definitions from JSON text and turns each class into a Def of ClassNodes
 * whose Node ids carry the "cls:<class>:<node>" prefix, with links stored in both directions. The
 * text comes from a live test override, a user file under the BepInEx config folder, or a gzip
 * resource embedded in the assembly, in that order. Per-player state lives in Player.m_customData:
 * one key holds the active class and one key per class holds its comma-joined chosen node ids.
 * Reads always pass those ids through Normalize, so only picks connected to a start and within the
 * budget count. Toggle is the only place picks are written: it checks, charges coins, saves, then
 * asks Progress to recompute stats, which reads back through CountedNodes and AddStats.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using PassiveTree.UI;
using UnityEngine;
using static BepInEx.Paths;

namespace PassiveTree
{
    /// <summary>
    /// Static registry of parsed class trees plus the rules for spending points in them; every
    /// public reader calls Load first, so the first access parses the data.
    /// </summary>
    public static class ClassTrees
    {
        /// <summary>
        /// One class as parsed: text fields, nodes both in file order and keyed by full node id,
        /// the link list, and line curvature keyed by Tree.LinkKey.
        /// </summary>
        public sealed class Def
        {
            /// <summary>
            /// Path is derived from Sub by PathOfSub, and Access is replaced from the embedded copy
            /// whenever the text came from the user's file.
            /// </summary>
            public string Key, Name, Sub, Note, Path, Status, Access;
            public string Art, Frames;   // from classes.json: the class's own fantasy textures
            public Color? LinkLit, LinkDim;    // an archetype's own tree colours, by default
            /// <summary>
            /// Points comes from the tunable, not from the class text, rounded and floored at 1: a
            /// tunable of 7.6 gives 8, and 0 gives 1.
            /// </summary>
            public int Points { get { return Mathf.Max(1, Mathf.RoundToInt(Tunables.Of("asc.points"))); } }
            public readonly List<ClassNode> Nodes = new List<ClassNode>();
            public readonly Dictionary<string, ClassNode> ById = new Dictionary<string, ClassNode>(StringComparer.Ordinal);
            public readonly List<KeyValuePair<string, string>> Links = new List<KeyValuePair<string, string>>();
            /// <summary>
            /// Parse stores only bows whose magnitude is at least 0.01, so an absent key means a
            /// straight line.
            /// </summary>
            public readonly Dictionary<string, float> Bows = new Dictionary<string, float>(StringComparer.Ordinal);

            /// <summary>
            /// Returns the offset of a curved link's control point from the line, or zero for a
            /// straight or zero-length link. Example: endpoints (0,0) and (2,0) with bow 0.5 give
            /// the unit normal (0,1) times 0.5 × 0.82 × 2, so (0, 0.82).
            /// </summary>
            public Vector2 ControlOf(ClassNode a, ClassNode b)
            { // the same sign rule the trees themselves use, so the preview and the tree agree
                float bow;
                if (!Bows.TryGetValue(Tree.LinkKey(a.Node.Id, b.Node.Id), out bow) || Mathf.Abs(bow) < 0.01f) return Vector2.zero;
                // Ordering the endpoints by ordinal id makes the result the same whichever order a
                // and b are passed in, so the bow's sign stays tied to the link rather than the
                // call.
                ClassNode p = string.CompareOrdinal(a.Node.Id, b.Node.Id) < 0 ? a : b, q = p == a ? b : a;
                Vector2 d = q.Node.Pos - p.Node.Pos; float len = d.magnitude;
                if (len < 0.001f) return Vector2.zero;
                // (-dy, dx)/len is the direction vector turned a quarter turn anticlockwise,
                // scaled by the bow and the tree scale.
                return new Vector2(-d.y / len, d.x / len) * (bow * Scale * 2f);
            }
            /// <summary>
            /// Follows the node's link ids and silently skips any id that is not a node of this
            /// class, so only in-class neighbours come back.
            /// </summary>
            public IEnumerable<ClassNode> Neighbours(ClassNode cn)
            {
                foreach (string n in cn.Node.Links) { ClassNode o; if (ById.TryGetValue(n, out o)) yield return o; }
            }
            public ClassNode Local(string local) { return Nodes.FirstOrDefault(n => n.Local == local); }
            /// <summary>
            /// Breadth-first search from every start at once, so the parent map holds a shortest
            /// route from the nearest start. The returned list runs from the first non-start node
            /// to the target and never includes a start, so a start target also yields an empty
            /// list.
            /// </summary>
            public List<ClassNode> PathTo(string local)
            { // shortest way in, as a list; empty when unreachable
                Dictionary<string, ClassNode> from = new Dictionary<string, ClassNode>(StringComparer.Ordinal); Queue<ClassNode> qq = new Queue<ClassNode>();
                foreach (ClassNode s in Nodes) if (s.Start) { from[s.Local] = null; qq.Enqueue(s); }
                while (qq.Count > 0)
                { ClassNode c = qq.Dequeue(); foreach (ClassNode nx in Neighbours(c)) if (!from.ContainsKey(nx.Local)) { from[nx.Local] = c; qq.Enqueue(nx); } }
                List<ClassNode> path = new List<ClassNode>();
                if (!from.ContainsKey(local)) return path;
                ClassNode x = Local(local);
                // Walks parent links back from the target until a start (or the null parent a
                // start holds) is reached, inserting at the front to keep start-to-target order.
                while (x != null && !x.Start) { path.Insert(0, x); x = from[x.Local]; }
                return path;
            }
        }
        /// <summary>
        /// A node of one class tree; Role is the normalized role Parse settles on, and Start alone
        /// depends on it being exactly "start".
        /// </summary>
        public sealed class ClassNode
        {
            public Node Node;             // Id "cls:<class>:<node>", position already ~0.82
            public string Local, Role;    // role start / small / notable
            public bool Start { get { return Role == "start"; } }
        }

        public const bool DevBuild = false;
        public const bool On = true;
        public const string IdPrefix = "cls:";
        /// <summary>
        /// Applied to every parsed node position and to bow offsets in ControlOf, so both stay in
        /// the same space.
        /// </summary>
        public const float Scale = 0.82f;
        /// <summary>
        /// Incremented at the end of every Load that runs, including one whose parse failed, so
        /// readers can detect that the definitions were rebuilt.
        /// </summary>
        public static int Version { get; private set; }
        /// <summary>
        /// Keyed by class id with ordinal comparison; a later class with the same id replaces the
        /// earlier one during Parse.
        /// </summary>
        private static readonly Dictionary<string, Def> defs = new Dictionary<string, Def>(StringComparer.Ordinal);
        public static string Source = "";
        private static bool loaded;
        private static string devText;          // the panel's dev shelf: one class's text, edited live
        private static string ext0;             // the external file the player supplied, if any
        private static bool accessHooked;
        private static string playableWas;      // last known set of playable classes, so a change in another session is taken up
        private static float nextFetch;
        private static volatile string fetched;
        private static bool fetching;
        private static bool fetchOnce;
        public static IEnumerable<Def> All { get { Load(); return defs.Values; } }
        /// <summary>
        /// A null or unknown key gives null rather than throwing.
        /// </summary>
        public static Def Of(string key) { Load(); Def d; return key != null && defs.TryGetValue(key, out d) ? d : null; }

        /// <summary>
        /// Only the id prefix is tested; the node does not have to belong to any loaded class.
        /// </summary>
        public static bool IsClassNode(Node n) { return n != null && n.Id != null && n.Id.StartsWith(IdPrefix, StringComparison.Ordinal); }
        /// <summary>
        /// Linear scan over every class's id lookup; returns the first class holding this exact
        /// node id.
        /// </summary>
        public static ClassNode Find(Node n)
        {
            if (!IsClassNode(n)) return null;
            foreach (Def d in All) { ClassNode cn; if (d.ById.TryGetValue(n.Id, out cn)) return cn; }
            return null;
        }
        public static Def DefOf(Node n)
        {
            if (!IsClassNode(n)) return null;
            foreach (Def d in All) if (d.ById.ContainsKey(n.Id)) return d;
            return null;
        }
        public static bool Playable(string key)
        { // a class opens when it is in classes.json, has a tree, is usable, and secret ones are unlockable
            Def d = Of(key);
            Subclasses.Def sd = Subclasses.Find(key);
            return d != null && d.Nodes.Count > 0 && sd != null && Subclasses.Usable(sd) && Subclasses.Unlocked(sd);
        }
        /// <summary>
        /// True when at least one loaded class passes Playable.
        /// </summary>
        public static bool AnyPlayable { get { return All.Any(d => Playable(d.Key)); } }

        // where a real user puts the file, so an update never replaces it (BepInEx/config)
        private static string ExternalPath()
        {
            // The plain file is checked before the gzip one, so when both exist the plain one
            // wins.
            string dir = Path.Combine(ConfigPath, "PathOfSelnotix");
            foreach (string name in new[] { "classes.json", "classes.json.gz" })
            { string p = Path.Combine(dir, name); if (File.Exists(p)) return p; }
            return null;
        }

        // The panel's dev shelf: put one class's text back WITHOUT touching the file on disk.
        internal static string TestShelf { get { return devText; } set { devText = value; Reload(); } }

        /// <summary>
        /// Lazy, one-shot load; the flag is set before any work so a failing load is not retried on
        /// every access, only by Reload.
        /// </summary>
        public static void Load()
        {
            if (loaded) return;
            loaded = true;
            HookAccess();
            // ext0 is cleared on each load so AccessFromBuild runs only when this load actually
            // read the user's file.
            string text = null; ext0 = null;
            try
            {
                // The test override outranks both the user file and the embedded copy.
                if (devText != null) { text = devText; Source = "panel dev shelf"; }
                else
                {
                    string external = ExternalPath();
                    if (external != null) { text = Read(File.ReadAllBytes(external)); Source = ext0 = external; }
                    else { text = BuiltText(); if (text != null) Source = "build"; }
                }
                // The old definitions are cleared only after the text was obtained, so a read
                // failure leaves them in place.
                defs.Clear();
                if (text != null) Parse(text);
                // Runs after Parse because it overwrites Access on the freshly parsed Defs.
                if (ext0 != null) AccessFromBuild();
                Plugin.Log?.LogInfo("[Classes] " + defs.Count + " class tree(s) from " + Source + ": " + string.Join(", ",
                    defs.Values.Select(d => d.Key + " " + d.Nodes.Count)));
            }
            catch (Exception e) { Plugin.Log?.LogWarning("[Classes] class trees not read: " + e.Message); }
            Version++;
        }

        // A user's class text carries none of the class's access: it is taken from the build's OWN copy by the same id,
        // so a user's file cannot set it.
        internal static string BuiltForTest() { return BuiltText(); }
        /// <summary>
        /// Reads the embedded resource, or returns null when the assembly does not carry it.
        /// </summary>
        private static string BuiltText()
        {
            using (Stream s = typeof(ClassTrees).Assembly.GetManifestResourceStream("PassiveTree.classes.json.gz"))
            {
                if (s == null) return null;
                MemoryStream ms = new MemoryStream(); s.CopyTo(ms); return Read(ms.ToArray());
            }
        }
        /// <summary>
        /// Builds an id-to-access map from the embedded copy and applies it to every loaded class.
        /// A class the embedded copy lacks, or every class when that copy cannot be read, gets
        /// "subscription".
        /// </summary>
        private static void AccessFromBuild()
        {
            Dictionary<string, string> built = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                string t = BuiltText();
                if (t != null)
                {
                    object r = MiniJson.Parse(t);
                    Dictionary<string, object> root = r as Dictionary<string, object>;
                    object l;
                    if (root != null && root.TryGetValue("classes", out l))
                    { List<object> list2 = l as List<object>; if (list2 != null) foreach (object e in list2) { Dictionary<string, object> c = e as Dictionary<string, object>; if (c != null) built[S(c, "id")] = S(c, "access").ToLowerInvariant(); } }
                }
            }
            catch (Exception e) { Plugin.Log?.LogWarning("[Classes] the build's class access not read: " + e.Message); }
            foreach (Def d in defs.Values) { string v; d.Access = built.TryGetValue(d.Key, out v) ? v : "subscription"; }
        }
        private static string Read(byte[] bytes)
        { // gzip by magic like everything else turned out by the builder
            // 31 and 139 are the standard gzip magic bytes; anything else is decoded as UTF-8 text
            // as is.
            if (bytes.Length > 2 && bytes[0] == 31 && bytes[1] == 139)
                using (GZipStream gz = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress))
                using (StreamReader r = new StreamReader(gz, Encoding.UTF8)) return r.ReadToEnd();
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Forces a fresh Load and then a stat recount, since node mods may have changed under the
        /// player's current picks.
        /// </summary>
        public static void Reload()
        {
            loaded = false; Load();
            Progress.Current?.RecomputeStats();
        }
        private static void HookAccess()
        {
            // Subscribes to EarlyAccess.Changed only once per process, however many times Load
            // runs.
            if (accessHooked) return; accessHooked = true;
            EarlyAccess.Changed += () =>
            {
                try
                {
                    // Clearing the baseline here means the next change seen in a world is treated
                    // as the first one again.
                    if (Player.m_localPlayer == null || Progress.Current == null) { playableWas = null; return; }
                    // The playable set is compared as a sorted, comma-joined key list, so only a
                    // change in membership triggers a recount.
                    string now = string.Join(",", defs.Keys.Where(Playable).OrderBy(k => k, StringComparer.Ordinal));
                    if (now == playableWas) return;                // accesses the other way are not playable either, so only the set counts
                    bool first = playableWas == null; playableWas = now;
                    if (first && Chosen(Player.m_localPlayer) == null) return;   // opening in the menu stats nothing yet, and rebuilding there would break the menu
                    Progress.Current.RecomputeStats();             // which nodes a class counted is decided by playability
                    UI.TreeWindow.Instance?.Refresh();
                    Plugin.Log?.LogInfo("[Classes] class access changed (" + (now.Length > 0 ? now : "none") + "): stats counted again");
                }
                catch (Exception e) { Plugin.Log?.LogWarning("[Classes] recount after a class access change failed: " + e.Message); }
            };
        }

        /// <summary>
        /// The alpha argument replaces any alpha in the hex string; an empty or unparsable string
        /// gives null.
        /// </summary>
        private static Color? Hex(string s, float alpha)
        { // a bundle entry that is not there is no colour, so its own is kept
            Color c;
            return string.IsNullOrEmpty(s) || !ColorUtility.TryParseHtmlString(s, out c) ? (Color?)null : new Color(c.r, c.g, c.b, alpha);
        }
        /// <summary>
        /// Missing keys and non-string values both read as an empty string, never null.
        /// </summary>
        private static string S(Dictionary<string, object> d, string k) { object v; return d != null && d.TryGetValue(k, out v) && v is string ? (string)v : ""; }
        /// <summary>
        /// Missing, null or unconvertible values read as 0; conversion uses the invariant culture
        /// so a decimal point parses the same everywhere.
        /// </summary>
        private static float F(Dictionary<string, object> d, string k)
        {
            object v; if (d == null || !d.TryGetValue(k, out v) || v == null) return 0f;
            try { return Convert.ToSingle(v, CultureInfo.InvariantCulture); } catch { return 0f; }
        }
        /// <summary>
        /// Maps a subtitle's family part to a path key. Only the text before the middle dot counts,
        /// trimmed and lower-cased, and either spelling of a family maps to the same key: "Warden ·
        /// anything" gives "warden", and an unknown family gives null.
        /// </summary>
        public static string PathOfSub(string sub)
        { // "Дренг · Костёр" -> "dreng"
            if (string.IsNullOrEmpty(sub)) return null;
            int i = sub.IndexOf('·');
            string fam = (i >= 0 ? sub.Substring(0, i) : sub).Trim().ToLowerInvariant();
            switch (fam)
            {
                case "дренг": case "dreng": return "dreng";
                case "скиталец": case "wanderer": return "skitalets";
                case "колдун": case "seidman": return "koldun";
                case "ратник": case "armsman": return "ratnik";
                case "трикстер": case "trickster": return "trickster";
                case "варден": case "warden": return "warden";
                default: return null;
            }
        }
        /// <summary>
        /// Fills defs from JSON with a "classes" array; a root that is not an object or lacks that
        /// array leaves defs empty.
        /// </summary>
        private static void Parse(string text)
        {
            Dictionary<string, object> root = MiniJson.Parse(text) as Dictionary<string, object>;
            object lv; List<object> list;
            if (root == null || !root.TryGetValue("classes", out lv) || (list = lv as List<object>) == null) return;
            foreach (object o in list)
            {
                Dictionary<string, object> c = o as Dictionary<string, object>;
                if (c == null) continue;
                // Classes without an id are skipped; one is dropped by "enabled" only when it is
                // present and literally false.
                string id = S(c, "id"); if (id.Length == 0) continue;
                object en; if (c.TryGetValue("enabled", out en) && en is bool && !((bool)en)) continue;
                Def d = new Def { Key = id, Name = S(c, "name"), Sub = S(c, "sub"), Note = S(c, "note"), Art = S(c, "art"), Frames = S(c, "frames"),
                                  LinkLit = Hex(S(c, "linkLit"), 1f), LinkDim = Hex(S(c, "linkDim"), 0.6f),
                                  Status = S(c, "status"), Access = S(c, "access").ToLowerInvariant() };
                d.Path = PathOfSub(d.Sub);
                object no; List<object> nodes;
                if (c.TryGetValue("nodes", out no) && (nodes = no as List<object>) != null)
                    foreach (object o2 in nodes)
                    {
                        Dictionary<string, object> n = o2 as Dictionary<string, object>;
                        if (n == null) continue;
                        string local = S(n, "id"); if (local.Length == 0) continue;
                        // "type" decides the node's drawn size and "role" its rule role; when
                        // "type" is empty the role fills in for it.
                        string role = S(n, "type").ToLowerInvariant(), sub2 = S(n, "role").ToLowerInvariant();
                        if (role.Length == 0) role = sub2;
                        // Role is recomputed only when none was given or the type is start.
                        // Examples: type "keystone" with no role gives "notable"; type "start"
                        // with role "small" gives "start"; type "notable" with role "small" keeps
                        // "small".
                        if (sub2.Length == 0 || role == "start")
                            sub2 = role == "start" ? "start" : (role == "small" || role.Length == 0 ? "small" : "notable");
                        // Unknown types draw as Small. The position flips y and scales it, so
                        // x=100, y=50 in the file becomes (82, -41).
                        Node node = new Node
                        {
                            Id = IdPrefix + id + ":" + local,
                            Name = S(n, "name"), Extra = S(n, "extra"), Icon = S(n, "icon"),
                            Size = role == "start" ? NodeSize.Start : role == "keystone" ? NodeSize.Keystone : role == "mastery" ? NodeSize.Mastery
                                 : role == "notable" ? NodeSize.Notable : NodeSize.Small,
                            Pos = new Vector2(F(n, "x"), -F(n, "y")) * Scale,   // y-down in, tree's own y-up
                            NameKey = "class." + id + "." + local
                        };
                        object mo; List<object> mods;
                        // Each mod entry goes through TreeRemote.ParseMod, and one that fails to
                        // parse is dropped rather than failing the node.
                        if (n.TryGetValue("mods", out mo) && (mods = mo as List<object>) != null)
                            foreach (object o3 in mods)
                            { Mod m; Dictionary<string, object> md = o3 as Dictionary<string, object>; if (md != null && TreeRemote.ParseMod(md, out m)) node.Mods.Add(m); }
                        ClassNode cn = new ClassNode { Node = node, Local = local, Role = sub2 };
                        // A repeated local id adds a second entry to Nodes while ById keeps only
                        // the later node.
                        d.Nodes.Add(cn); d.ById[node.Id] = cn;
                    }
                object lo; List<object> links;
                if (c.TryGetValue("links", out lo) && (links = lo as List<object>) != null)
                    foreach (object o4 in links)
                    {
                        Dictionary<string, object> l = o4 as Dictionary<string, object>; if (l == null) continue;
                        // Link ends are local ids qualified with this class's prefix, so a link
                        // can never reach into another class.
                        string a = IdPrefix + id + ":" + S(l, "a"), b = IdPrefix + id + ":" + S(l, "b");
                        // A link naming an unknown node is skipped entirely, with no bow and no
                        // neighbour entries.
                        if (!d.ById.ContainsKey(a) || !d.ById.ContainsKey(b)) continue;
                        d.Links.Add(new KeyValuePair<string, string>(a, b));
                        float bow = F(l, "bow");
                        if (Mathf.Abs(bow) >= 0.01f) d.Bows[Tree.LinkKey(a, b)] = bow;   // the class's own line shape
                        // Links are recorded on both nodes so Neighbours works in either
                        // direction.
                        d.ById[a].Node.Links.Add(b); d.ById[b].Node.Links.Add(a);
                    }
                defs[id] = d;
            }
        }

        public static string DevUrl { get { return ""; } }

        public static void FetchNow() { fetchOnce = true; nextFetch = 0f; }
        public static void Tick() { }

        /// <summary>
        /// Per-class save key in the player's custom data; the class's picks stay under it even
        /// after the class is forgotten.
        /// </summary>
        public static string SaveKey(string key) { return "pt.class." + key + ".nodes"; }

        private const string ActiveKey = "pt.sub.active";
        public static bool TestFree;     // Dev: points at no price and any class, for one session, never saved
        /// <summary>
        /// Reads the saved comma list and returns it normalized against the current budget, so
        /// unconnected or over-budget entries vanish from the result. The stored string is not
        /// rewritten here.
        /// </summary>
        public static HashSet<string> Choices(Player p, Def d)
        {
            string raw; if (p == null || d == null || !p.m_customData.TryGetValue(SaveKey(d.Key), out raw))
                return new HashSet<string>(StringComparer.Ordinal);
            return Normalize(d, raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), Budget(p, d));
        }
        // With the halls gate on, a class's points are capped by what the halls have granted so far.
        public static int Budget(Player p, Def d)
        {
            if (d == null) return 0;
            // With TestFree, no player, or the gate tunable below 0.5, the full point allowance
            // applies.
            if (p == null || TestFree || Tunables.Of("halls.points-gate") < 0.5f) return d.Points;
            // Example: Points 8 with 3 points granted by the halls gives a budget of 3.
            return Math.Min(d.Points, PassiveTree.Encounters.Halls.HallsPoints.Granted(p));
        }
        /// <summary>
        /// Keeps only wanted nodes reachable from a start through other wanted nodes, taken in
        /// breadth-first order until the cap is met. Example: a chain start–a–b–c with all three
        /// wanted and cap 2 keeps {a, b}; with b not wanted, c is dropped because its only way in
        /// is gone.
        /// </summary>
        public static HashSet<string> Normalize(Def d, IEnumerable<string> wanted, int cap = -1)
        {     // a font never holds a node that did not earn its way to, any edit or restart
            // A negative cap means the class's full Points; a cap of 0 keeps nothing.
            int cap2 = cap >= 0 ? cap : d.Points;
            HashSet<string> want = new HashSet<string>(wanted, StringComparer.Ordinal);
            HashSet<string> keep = new HashSet<string>(StringComparer.Ordinal);
            Queue<ClassNode> q = new Queue<ClassNode>();
            foreach (ClassNode s in d.Nodes) if (s.Start) q.Enqueue(s);   // a new class's tree may carry more than one start
            // Stops expanding as soon as the cap is reached, so nodes nearer the starts win when
            // the wanted set is over budget.
            while (q.Count > 0 && keep.Count < cap2)
            {
                ClassNode c0 = q.Dequeue();
                foreach (ClassNode n in d.Neighbours(c0))
                {   // the same rule as ordinary nodes: once the allowance is spent nothing else is taken, and the walk stops
                    // Starts are never kept, since they are free, and a node already kept is not
                    // queued twice.
                    if (n.Start || keep.Contains(n.Local) || !want.Contains(n.Local)) continue;
                    if (keep.Count >= cap2) break;
                    keep.Add(n.Local); q.Enqueue(n);
                }
            }
            return keep;
        }
        /// <summary>
        /// Counts chosen non-start nodes; for a normalized set this equals its size.
        /// </summary>
        public static int Spent(Def d, HashSet<string> c) { return d.Nodes.Count(n => !n.Start && c.Contains(n.Local)); }
        /// <summary>
        /// Used by Check: a node may be taken only when it touches a start or an already chosen
        /// node.
        /// </summary>
        public static bool Connected(Def d, ClassNode cn, HashSet<string> c)
        { // adjacent to a start (a switched-on class begins at one) or to a kept node
            return d.Neighbours(cn).Any(o => o.Start || c.Contains(o.Local));
        }
        /// <summary>
        /// Returns how many OTHER chosen nodes would be lost if this one were given back. Example:
        /// with start–a–b and {a, b} chosen, removing a leaves {b}, which Normalize drops, so the
        /// result is 1.
        /// </summary>
        public static int GoesWith(Def d, ClassNode cn, HashSet<string> c)
        { // what giving back this node takes with it, the same walk Normalize keeps by
            if (!c.Contains(cn.Local)) return 0;
            HashSet<string> left = new HashSet<string>(c, StringComparer.Ordinal); left.Remove(cn.Local);
            // Uses the default cap of the full Points, not the player's budget.
            return left.Count - Normalize(d, left).Count;
        }
        public static int RefundCost(int nodes)
        { // what the altar charges back: the cost per point times asc.respec, per node given back
            // Example: a cost per point of 10, asc.respec of 2 and 3 nodes give 60; a node count
            // of zero or below costs nothing.
            return Progress.CostPerPoint * Mathf.Max(1, Mathf.RoundToInt(Tunables.Of("asc.respec"))) * Mathf.Max(0, nodes);
        }
        /// <summary>
        /// Taken and Yes are the two results that let a node be drawn as held or as open to pick.
        /// </summary>
        public enum Can { Taken, Yes, NoPointsLeft, NotConnected, NotUsable, Start, NotChosen }
        /// <summary>
        /// Checks in a fixed order, so the first failing rule is the one reported: missing input,
        /// start node, playability, chosen class, already taken, connection, then budget.
        /// </summary>
        public static Can Check(Player p, Def d, ClassNode cn, HashSet<string> choices = null)
        {
            if (cn == null || d == null) return Can.NotUsable;
            if (cn.Start) return Can.Start;
            if (!Playable(d.Key)) return Can.NotUsable;           // not in classes.json, no tree yet, or not unlocked
            if (!TestFree && Chosen(p) != d.Key) return Can.NotChosen;   // the class is left off (a look kept, nothing spent) until its switch is thrown at the altar
            choices = choices ?? Choices(p, d);
            if (choices.Contains(cn.Local)) return Can.Taken;
            if (!Connected(d, cn, choices)) return Can.NotConnected;
            // The budget is compared with the size of the chosen set, which counts no starts.
            if (choices.Count >= Budget(p, d)) return Can.NoPointsLeft;
            return Can.Yes;
        }
        /// <summary>
        /// Flips one node for the local player and persists the result; returns false, without
        /// saving, whenever a rule, a block or the payment stops it.
        /// </summary>
        public static bool Toggle(Def d, ClassNode cn)
        {
            Player p = Player.m_localPlayer;
            if (p == null || d == null || cn == null || cn.Start) return false;
            HashSet<string> c = Choices(p, d);
            bool on = c.Contains(cn.Local);
            // The chosen-class test comes first, so a class other than the active one cannot be
            // edited in either direction.
            if (!TestFree && Chosen(p) != d.Key)
            {
                p.Message(MessageHud.MessageType.Center, L.Id("ui.class-tree.altar", "This class is taken at the altar in the Halls of Oaths."));
                return false;
            }
            // Playability is required only to add; a node can still be given back after a class
            // stops being playable.
            if (!on && !Playable(d.Key))
            {
                p.Message(MessageHud.MessageType.Center, L.Id("ui.class-tree.locked", "This class is not open to you yet."));
                return false;
            }
            if (on)
            {   // off gives the point back, and the node leaves the tree with whatever hung on it - asc.respec per node in coin
                // Renormalizing after the removal drops every node that depended on the removed
                // one; was minus the new count is how many nodes leave, the toggled node included.
                int was = c.Count; c.Remove(cn.Local); c = Normalize(d, c, Budget(p, d));
                // The nodes passed on are those in the saved picks but not in the new set,
                // resolved back to their tree Nodes.
                string moreThanOne = RavenTree.RefundBlocked(p, Choices(p, d).Where(l => !c.Contains(l)).Select(l => d.Local(l)?.Node));
                if (moreThanOne != null) { p.Message(MessageHud.MessageType.Center, moreThanOne); return false; }
                // Payment happens before anything is saved, so a failed payment leaves the picks
                // untouched; with no current Progress nothing is charged.
                if (Progress.Current != null && !Progress.Current.PayCoins(RefundCost(was - c.Count))) return false;
                AscStats.Node(d.Key, false, was - c.Count);
            }
            else
            {
                // Check is given the already-read set so it judges against exactly what will be
                // saved.
                if (Check(p, d, cn, c) != Can.Yes) return false;
                c.Add(cn.Local);
                AscStats.Node(d.Key, true, 1);
            }
            // In test mode a pick also makes this class the active one.
            if (TestFree) p.m_customData[ActiveKey] = d.Key;
            // Saved sorted, so the same set always produces the same stored string.
            p.m_customData[SaveKey(d.Key)] = string.Join(",", c.OrderBy(x => x, StringComparer.Ordinal));
            // Stats and trinkets are refreshed only after the new picks are stored, since both
            // read from the saved data.
            Progress.Current?.RecomputeStats();
            Trinkets.Refresh();
            return true;
        }
        /// <summary>
        /// The active key counts only while a loaded class still has that id; otherwise null is
        /// returned.
        /// </summary>
        public static string Chosen(Player p)
        { string k; return p != null && p.m_customData.TryGetValue(ActiveKey, out k) && Of(k) != null ? k : null; }
        /// <summary>
        /// Zero when no class is active.
        /// </summary>
        public static int SpentNow(Player p) { Def d = Of(Chosen(p)); return d == null ? 0 : Spent(d, Choices(p, d)); }
        /// <summary>
        /// Removes only the active-class key; the per-class pick list stays, so choosing the class
        /// again restores its picks.
        /// </summary>
        public static void Forget(Player p)
        { // at the altar - the class's points go with it, its tree kept for changing back
            if (p == null) return;
            string k; if (p.m_customData.TryGetValue(ActiveKey, out k)) AscStats.Forgotten(k);
            p.m_customData.Remove(ActiveKey);
            // The subclass preview is cleared along with the active class.
            Subclasses.Preview = null;
            Progress.Current?.RecomputeStats();
            Trinkets.Refresh();
        }
        public static bool Choose(Player p, string key)
        { return Subclasses.Activate(p, Subclasses.Find(key)); }   // the one switch, save migration and all (see Subclasses.Activate)
        /// <summary>
        /// Looks up the owning class from the node id, so any class's node can be asked about, not
        /// just the active one's.
        /// </summary>
        public static bool Taken(Player p, ClassNode cn) { Def d = cn == null ? null : DefOf(cn.Node); return d != null && Choices(p, d).Contains(cn.Local); }

        // what a player is OWED by the tree wherever he trained it: its own rows, live, are unchanged
        public static StatSet SavedRows(Player player)
        { // a saved point's frame, whether or not the class is up this session
            // Null when the player has no active class key at all.
            string k; if (player == null || !player.m_customData.TryGetValue(ActiveKey, out k)) return null;
            Def d = Of(k); if (d == null || d.Nodes.Count == 0) return null;
            HashSet<string> ch; string raw;
            // Unlike Choices, this uses the class's full Points rather than the gated budget, and
            // it does not require the class to be playable.
            ch = player.m_customData.TryGetValue(SaveKey(d.Key), out raw) ? Normalize(d, raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), d.Points) : new HashSet<string>(StringComparer.Ordinal);
            StatSet kept = new StatSet();
            // Broken nodes and starts contribute nothing.
            foreach (ClassNode cn in d.Nodes) if (!cn.Start && ch.Contains(cn.Local) && !cn.Node.Broken) kept.AddAll(cn.Node.Mods);
            return kept;
        }
        /// <summary>
        /// Returns the larger of the live value and the saved-picks value. Example: live 0 with
        /// saved picks giving 5 returns 5.
        /// </summary>
        public static float Kept(Player player, Stat s, StatSet live)
        { // max of the class's own counting and the frame's: the summary may never say nothing while a blessed point holds it
            float own = live?.Get(s) ?? 0f;
            if (player?.m_customData == null || !player.m_customData.ContainsKey(ActiveKey)) return own;
            StatSet kept = SavedRows(player);
            // When an active key exists but no saved rows can be built, a non-positive live value
            // becomes -1.
            return kept == null ? (own > 0f ? own : -1f) : Mathf.Max(own, kept.Get(s));
        }
        /// <summary>
        /// Adds the counted nodes' mods to target; reflected rows are stamped as Jewel for their
        /// addition only, and the previous stamp is put back afterwards.
        /// </summary>
        public static void AddStats(StatSet target, Player player, Progress pr = null)
        {   // ONE reading: the active class's finished nodes, plus what a reflector closed (nothing else counts there)
            if (target == null || player == null) return;
            foreach (var row in CountedNodes(player, pr))
            {
                Node n = row.Item1;
                if (!row.Item2) { target.AddAll(n.Mods); continue; }
                StatSource was = target.Stamp; target.Stamp = StatSource.Jewel;
                target.AddAll(n.Mods);
                target.Stamp = was;
            }
        }

        // the one reading of "which class nodes are in a player's sheet", for a count AND for how each tallies. Node here is the
        // class NODE itself (its Mods are exactly what the flat Tree carries, so nothing downstream needs a separate kind: Stats,
        // the panel, a Revealing set and a tier table read them all alike). A reflector is something BESIDE that read, never inside it.
        public static IEnumerable<(Node, bool)> CountedNodes(Player player, Progress pr = null)
        { // bool: not the player's own investment - a reflector's copy, summed as it came out of the jewel; without a player, nothing
            // Rows are the active class's chosen nodes, then at most one reflected notable.
            if (player == null) yield break;
            string active = null; string ck;
            if (player.m_customData.TryGetValue(ActiveKey, out ck))
            {
                Def d = Of(ck);
                // The active class contributes only while it is playable, and through Choices, so
                // picks are limited by the current budget.
                if (d != null && Playable(ck))
                {
                    HashSet<string> ch = Choices(player, d);
                    foreach (ClassNode cn in d.Nodes)
                        if (!cn.Start && ch.Contains(cn.Local) && !cn.Node.Broken) yield return (cn.Node, false);
                    active = ck;
                }
            }
            // The reflected notable is read from the given Progress, or from the player's own when
            // none is passed.
            Node rf = GemEffects.ReflectedNotable(pr ?? Progress.Peek(player));    // a finished CLASS notable belongs to a sheet, not to another: reflected once, not counted again
            if (rf == null) yield break;
            Def rd = DefOf(rf);
            // A reflected node that is the active class's own chosen node is already in the list
            // above, so it is not yielded a second time.
            if (rd != null && rd.Key == active && Choices(player, rd).Contains(rd.ById[rf.Id].Local)) yield break;
            yield return (rf, true);
        }

        // a class node's rule, citing the named node that sets the sheet up - never a bonus itself
        private static readonly Dictionary<Stat, Stat[]> needs = new Dictionary<Stat, Stat[]>
        {
            { Stat.PastTheLastLine, new[] { Stat.BloodForFear } },
            { Stat.ShatterVenom, new[] { Stat.BottleInHand } },
            { Stat.LastDrop, new[] { Stat.BottleInHand } },
            { Stat.Coupage, new[] { Stat.BottleInHand } },
            { Stat.GiftThrow, new[] { Stat.BottleInHand } },
            { Stat.EndlessFeast, new[] { Stat.BackCellar } },
            { Stat.ForgeOrder, new[] { Stat.ForgeHost } }, { Stat.ForgeGuard, new[] { Stat.ForgeHost } },
            { Stat.ForgeRally, new[] { Stat.ForgeHost } }, { Stat.ForgeKinship, new[] { Stat.ForgeHost } }, { Stat.ForgeInherit, new[] { Stat.ForgeHost } },
            { Stat.SpectreDescends, new[] { Stat.SpectralArcher } },
            { Stat.SkyReach, new[] { Stat.StormRide } },
            { Stat.ConductiveFlesh, new[] { Stat.ThunderWill } }, { Stat.StormEcho, new[] { Stat.ThunderWill } },
            { Stat.EchoRush, new[] { Stat.EchoThrusts } }, { Stat.MeasuredThrust, new[] { Stat.EchoThrusts } }, { Stat.ThrustRetreat, new[] { Stat.EchoThrusts } },
            { Stat.EchoAnchor, new[] { Stat.EchoThrusts } }, { Stat.EchoRetarget, new[] { Stat.EchoThrusts } },
            { Stat.SiegeSalvo, new[] { Stat.SiegeOrder } },
            { Stat.ResonanceConcord, new[] { Stat.ResonanceCharges } }, { Stat.PatternShift, new[] { Stat.ResonanceCharges } },
            { Stat.ResonantMantle, new[] { Stat.ResonanceCharges, Stat.ElementAttunement } },
            { Stat.SoulLanterns, new[] { Stat.SoulLantern } }
        };
        /// <summary>
        /// Returns the names of what the first unmet requirement among the node's mods needs,
        /// joined with " / ", or null when every requirement is met or none applies.
        /// </summary>
        public static string MissingFor(Node n, StatSet s)
        {   // what must be held for this notable to resonate: the NAMED thing, never a bare number
            if (n == null || n.Mods == null) return null;
            Def d = DefOf(n);
            foreach (Mod m in n.Mods)
            {
                // Only mods listed in the needs table have requirements.
                Stat[] req; if (!needs.TryGetValue(m.Key, out req)) continue;
                bool held = false;
                // Holding any one required stat is enough; a null stat set holds nothing, so the
                // requirement always reports as missing.
                foreach (Stat r in req) if (s != null && (s.Has(r) || s.Mentions(r))) { held = true; break; }
                if (held) continue;
                List<string> named = new List<string>();
                foreach (Stat x in req)
                {   // the name of the node in this class's own tree that sets THAT state; the state's name when none does
                    string by = null;
                    // Looks for a non-start node in the same class tree whose mods grant that stat
                    // and uses its title; otherwise the stat's short name is used.
                    if (d != null) foreach (ClassNode cn in d.Nodes)
                            if (!cn.Start && cn.Node.Mods != null && cn.Node.Mods.Any(r => r.Key == x)) { by = JewelReveal.SourceTitle(cn.Node); break; }
                    named.Add(by ?? StatText.ShortName(x));
                }
                // Returns at the first mod whose requirement is unmet, so later mods are not
                // reported.
                return string.Join(" / ", named);
            }
            return null;
        }
    }
}
