using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using BepInEx;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// The class trees, loaded from classes.json: a file beside the mod's config, or the copy built into the mod.
    ///
    /// Nodes carry class-local IDs in the file; this maps them to global IDs (cls:&lt;class&gt;:&lt;node&gt;)
    /// and remaps the links the same way. A missing classes.json simply leaves the classes without a tree.
    ///
    /// The chosen class rides the player's Custom Data as "pt.sub.active" and its taken nodes as
    /// "pt.class.&lt;key&gt;.nodes": per character.
    /// </summary>
    public static class ClassTrees
    {
        /// <summary>
        /// One class tree as classes.json delivered it. Links are already in the global Id world:
        /// the parse remaps the file's class-local IDs.
        /// </summary>
        public sealed class Def
        {
            public string Key, Name, Sub, Note, Path, Status, Access, Art;
            public readonly List<ClassNode> Nodes = new List<ClassNode>();
            public readonly Dictionary<string, ClassNode> ById = new Dictionary<string, ClassNode>(StringComparer.Ordinal);
            public readonly List<KeyValuePair<string, string>> Links = new List<KeyValuePair<string, string>>();

            /// <summary>A class tree's budget, from the asc.points tunable, at least one.</summary>
            public int Points { get { return Mathf.Max(1, Mathf.RoundToInt(Tunables.Of("asc.points"))); } }

            public IEnumerable<ClassNode> Neighbours(ClassNode cn)
            {
                foreach (string other in cn.Node.Links)
                {
                    ClassNode o;
                    if (ById.TryGetValue(other, out o)) yield return o;
                }
            }

            public ClassNode Local(string local) { return Nodes.FirstOrDefault(n => n.Local == local); }

            /// <summary>The nodes from a class's start to one, first to last. Empty when no chain joins them.</summary>
            public List<ClassNode> PathTo(string local)
            {
                var from = new Dictionary<string, ClassNode>(StringComparer.Ordinal);
                var queue = new Queue<ClassNode>();
                // Every start is a root. Mapping a start to null ends the walk back along the
                // path.
                foreach (ClassNode n in Nodes) if (n.Start) { from[n.Local] = null; queue.Enqueue(n); }
                while (queue.Count > 0)
                {
                    ClassNode cn = queue.Dequeue();
                    // Each node is recorded once, at its first and shortest reach from a start.
                    foreach (ClassNode o in Neighbours(cn)) if (!from.ContainsKey(o.Local)) { from[o.Local] = cn; queue.Enqueue(o); }
                }
                var path = new List<ClassNode>();
                // A node no start reaches, or an unknown local id, gives an empty path.
                if (!from.ContainsKey(local)) return path;
                // Walks back through the recorded parents and prepends each one, so the start is
                // left out and the path runs from its first step to the target.
                for (ClassNode cn = Local(local); cn != null && !cn.Start; cn = from[cn.Local]) path.Insert(0, cn);
                return path;
            }
        }

        /// <summary>A node in a class tree: its Node built from classes.json's node, the local id it is written as in the file and the role it plays.</summary>
        public sealed class ClassNode
        {
            public Node Node;
            public string Local, Role;
            public bool Start { get { return Role == "start"; } }
        }

        public const bool DevBuild = false;
        public const bool On = true;
        public const float Scale = 0.82f;

        public static int Version { get; private set; }

        static bool loaded;
        static readonly Dictionary<string, Def> defs = new Dictionary<string, Def>(StringComparer.Ordinal);

        /// <summary>Every class tree, playable or not.</summary>
        public static IEnumerable<Def> All { get { Load(); return defs.Values; } }

        /// <summary>
        /// A null key gives null rather than throwing.
        /// </summary>
        public static Def Of(string key) { Load(); Def d; return key != null && defs.TryGetValue(key, out d) ? d : null; }

        /// <summary>The prefix of every class node's global Id.</summary>
        public const string IdPrefix = "cls:";
        public static bool IsClassNode(Node n) { return n != null && n.Id != null && n.Id.StartsWith(IdPrefix, StringComparison.Ordinal); }
        /// <summary>The class node a node belongs to, matched by its global Id against every class's nodes.</summary>
        public static ClassNode Find(Node n) { if (!IsClassNode(n)) return null; foreach (Def d in All) { ClassNode cn; if (d.ById.TryGetValue(n.Id, out cn)) return cn; } return null; }
        public static Def DefOf(Node n) { if (!IsClassNode(n)) return null; foreach (Def d in All) if (d.ById.ContainsKey(n.Id)) return d; return null; }

        /// <summary>A class can be taken once its tree has nodes and the subclass of the same key exists, is usable and is unlocked.</summary>
        public static bool Playable(string key)
        {
            Def d = Of(key);
            Subclasses.Def sub = Subclasses.Find(key);
            return d != null && d.Nodes.Count > 0 && sub != null && Subclasses.Usable(sub) && Subclasses.Unlocked(sub);
        }

        /// <summary>True once any class can be taken.</summary>
        public static bool AnyPlayable { get { return All.Any(d => Playable(d.Key)); } }

        static string ExternalPath()
        {
            string dir = Path.Combine(Paths.ConfigPath, "PathOfSelnotix");
            foreach (string name in new[] { "classes.json", "classes.json.gz" })
            {
                string p = Path.Combine(dir, name);
                if (File.Exists(p)) return p;
            }
            return null;
        }

        /// <summary>Where the loaded shelf came from, for the log: the panel, a file beside the mod's config, or the build itself.</summary>
        public static string Source = "";

        public static void Load()
        {
            // Set before reading, so a failed read is not retried until Reload clears it.
            if (loaded) return;
            loaded = true;
            HookAccess();
            string text = null;
            try
            {
                if (devText != null) { text = devText; Source = "panel dev shelf"; }
                else
                {
                    // A file beside this mod's config beats the one baked in
                    string external = ExternalPath();
                    // An external file beats the built-in resource. Its read errors land in the
                    // catch below and leave the trees empty.
                    if (external != null) { text = Read(File.ReadAllBytes(external)); Source = external; }
                    else using (var s = typeof(ClassTrees).Assembly.GetManifestResourceStream("PassiveTree.classes.json.gz"))
                        if (s != null)
                        {
                            var ms = new MemoryStream(); s.CopyTo(ms);
                            text = Read(ms.ToArray()); Source = "build";
                        }
                }
                // Cleared only after the text is read, so a read that throws keeps the previous
                // trees.
                defs.Clear();
                if (text != null) Parse(text);
                Plugin.Log?.LogInfo("[Classes] " + defs.Count + " class tree(s) from " + Source + ": " + string.Join(", ", defs.Values.Select(d => d.Key + " " + d.Nodes.Count).ToArray()));
            }
            catch (Exception e) { Plugin.Log?.LogWarning("[Classes] class trees not read: " + e.Message); }
            // Bumped even when reading failed, so anything that checks Version still sees that a
            // load happened.
            Version++;
        }

        static string Read(byte[] bytes)
        {
            // gzip by magic rather than by file name, so a renamed file still reads as what it is
            if (bytes.Length > 2 && bytes[0] == 0x1f && bytes[1] == 0x8b)
                using (var gz = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress))
                using (var sr = new StreamReader(gz, Encoding.UTF8)) return sr.ReadToEnd();
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>Reads the shelf afresh and recounts the local character's stats.</summary>
        public static void Reload()
        {
            loaded = false;
            Load();
            Progress.Current?.RecomputeStats();
        }

        /// <summary>When the set of playable classes changes, a loaded character's stats are recounted then and there.</summary>
        static bool accessHooked;
        static string playableWas;
        static void HookAccess()
        {
            if (accessHooked) return;
            accessHooked = true;
            EarlyAccess.Changed += delegate
            {
                try
                {
                    // With no character loaded the memory is reset, so the next character starts
                    // as a first observation.
                    if (Player.m_localPlayer == null || Progress.Current == null) { playableWas = null; return; }
                    // The playable keys are sorted and joined so the comparison doesn't depend on
                    // dictionary order.
                    string now = string.Join(",", defs.Keys.Where(Playable).OrderBy(k => k, StringComparer.Ordinal).ToArray());
                    if (now == playableWas) return;
                    bool first = playableWas == null;
                    playableWas = now;
                    // On the first observation a character with no chosen class needs no recount.
                    // Later changes always recount.
                    if (first && Chosen(Player.m_localPlayer) == null) return; // this character never took a class: nothing to recount
                    Progress.Current.RecomputeStats();
                    PassiveTree.UI.TreeWindow.Instance?.Refresh();
                    Plugin.Log?.LogInfo("[Classes] class access changed (" + (now.Length > 0 ? now : "none") + "): stats counted again");
                }
                catch (Exception e) { Plugin.Log?.LogWarning("[Classes] recount after a class access change failed: " + e.Message); }
            };
        }

        static string S(Dictionary<string, object> d, string k) { object v; return d != null && d.TryGetValue(k, out v) && v is string ? (string)v : ""; }
        static float F(Dictionary<string, object> d, string k)
        {
            object v;
            if (d == null || !d.TryGetValue(k, out v) || v == null) return 0f;
            // Numbers that can't be converted, or have the wrong type, read as 0 rather than
            // stopping the parse.
            try { return Convert.ToSingle(v, CultureInfo.InvariantCulture); } catch { return 0f; }
        }
        /// <summary>Which of the six trees a subclass belongs to: matched on the text before its '·' separator.</summary>
        public static string PathOfSub(string sub)
        {
            if (string.IsNullOrEmpty(sub)) return null;
            int cut = sub.IndexOf('·');
            switch (((cut >= 0 ? sub.Substring(0, cut) : sub).Trim()).ToLowerInvariant())
            {
                case "дренг": case "dreng": return "dreng";
                case "скиталец": case "wanderer": return "skitalets";
                case "колдун": case "seidman": return "koldun";
                case "ратник": case "armsman": return "ratnik";
                case "трикстер": case "trickster": return "trickster";
                case "варден": case "warden": return "warden";
            }
            return null;
        }

        static void Parse(string text)
        {
            var root = MiniJson.Parse(text) as Dictionary<string, object>;
            object arr;
            var classes = root != null && root.TryGetValue("classes", out arr) ? arr as List<object> : null;
            if (classes == null) return;
            foreach (object c in classes)
            {
                var d = c as Dictionary<string, object>;
                if (d == null) continue;
                string key = S(d, "id");
                if (key.Length == 0) continue;
                object on;
                // Only an explicit false disables a class. A missing or non-bool "enabled" keeps
                // it.
                if (d.TryGetValue("enabled", out on) && on is bool && !((bool)on)) continue; // this class's tree is switched off

                var def = new Def { Key = key, Name = S(d, "name"), Sub = S(d, "sub"), Note = S(d, "note"), Art = S(d, "art"), Status = S(d, "status"), Access = S(d, "access").ToLowerInvariant() };
                def.Path = PathOfSub(def.Sub);
                object nodes;
                var nodeList = d.TryGetValue("nodes", out nodes) ? nodes as List<object> : null;
                if (nodeList != null) foreach (object n in nodeList)
                {
                    var nd = n as Dictionary<string, object>;
                    if (nd == null) continue;
                    string local = S(nd, "id");
                    if (local.Length == 0) continue;
                    string skind = S(nd, "type").ToLowerInvariant(), srole = S(nd, "role").ToLowerInvariant();
                    if (skind.Length == 0) skind = srole; // the old editor wrote the kind under "role"
                    // A start kind always forces the start role. When no role is given, a missing
                    // or "small" kind becomes small and anything else becomes notable.
                    if (srole.Length == 0 || skind == "start") srole = skind == "start" ? "start" : skind == "small" || skind.Length == 0 ? "small" : "notable";
                    var node = new Node
                    {
                        Id = IdPrefix + key + ":" + local, Name = S(nd, "name"), Extra = S(nd, "extra"), Icon = S(nd, "icon"),
                        Size = skind == "start" ? NodeSize.Start : skind == "keystone" ? NodeSize.Keystone : skind == "mastery" ? NodeSize.Mastery : skind == "notable" ? NodeSize.Notable : NodeSize.Small,
                        Pos = new Vector2(F(nd, "x"), -F(nd, "y")) * Scale,
                        NameKey = "class." + key + "." + local
                    };
                    object mods;
                    var modList = nd.TryGetValue("mods", out mods) ? mods as List<object> : null;
                    if (modList != null) foreach (object m in modList)
                    {
                        var md = m as Dictionary<string, object>; Mod mod;
                        if (md != null && TreeRemote.ParseMod(md, out mod)) node.Mods.Add(mod);
                    }
                    var cn = new ClassNode { Node = node, Local = local, Role = srole };
                    def.Nodes.Add(cn);
                    // A repeated local id replaces the earlier one in ById, but both stay in
                    // Nodes.
                    def.ById[node.Id] = cn;
                }
                object links;
                var linkList = d.TryGetValue("links", out links) ? links as List<object> : null;
                if (linkList != null) foreach (object l in linkList)
                {
                    var ld = l as Dictionary<string, object>;
                    if (ld == null) continue;
                    string a = IdPrefix + key + ":" + S(ld, "a"), b = IdPrefix + key + ":" + S(ld, "b");
                    // A link is kept only when both ends are nodes of this same class. Links are
                    // added both ways, and a duplicate entry adds a duplicate link.
                    if (def.ById.ContainsKey(a) && def.ById.ContainsKey(b))
                    {
                        def.Links.Add(new KeyValuePair<string, string>(a, b));
                        def.ById[a].Node.Links.Add(b);
                        def.ById[b].Node.Links.Add(a);
                    }
                }
                // A class id seen again replaces the earlier class.
                defs[key] = def;
            }
        }


        /// <summary>The dev shelf's address; none in this build.</summary>
        public static string DevUrl { get { return ""; } }

        /// <summary>The panel shelf's text when one was fetched this session. Beats the file.</summary>
        static string devText;
        static float nextFetch;
        static volatile string fetched;
        static bool fetching, fetchOnce;
        /// <summary>Asks for one fetch at the next chance.</summary>
        public static void FetchNow() { fetchOnce = true; nextFetch = 0f; }
        public static void Tick()
        {
        }

        // ------------------------------------------------- play

        /// <summary>The save key for a class's taken nodes.</summary>
        public static string SaveKey(string key) { return "pt.class." + key + ".nodes"; }
        public static HashSet<string> Choices(Player p, Def d)
        {
            string csv;
            if (p == null || d == null || !p.m_customData.TryGetValue(SaveKey(d.Key), out csv))
                return new HashSet<string>(StringComparer.Ordinal);
            // Saved choices are trimmed to the current budget and to connected nodes every time
            // they are read. A smaller Halls grant hides nodes without erasing the saved list.
            return Normalize(d, csv.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), Budget(p, d));
        }

        /// <summary>What a class's nodes may spend right now: the class's points, capped by the Halls grant while the points gate is on.</summary>
        public static int Budget(Player p, Def d)
        {
            if (d == null) return 0;
            // A missing player, TestFree, or a gate tunable below 0.5 gives the class's full
            // points.
            if (p == null || TestFree || Tunables.Of("halls.points-gate") < 0.5f) return d.Points;
            // While the gate is on, the budget is the lower of the class's points and the Halls
            // grant. For example, 10 points and 4 granted give 4.
            return Math.Min(d.Points, Encounters.Halls.HallsPoints.Granted(p));
        }

        /// <summary>The most of <paramref name="wanted"/> that is connected back to a start by nodes that are also wanted, no more than the cap (the class's points by default).</summary>
        public static HashSet<string> Normalize(Def d, IEnumerable<string> wanted, int cap = -1)
        {
            // A negative cap, which is the default, means the class's full points.
            int max = cap >= 0 ? cap : d.Points;
            var want = new HashSet<string>(wanted, StringComparer.Ordinal);
            var kept = new HashSet<string>(StringComparer.Ordinal);
            var queue = new Queue<ClassNode>();
            foreach (ClassNode cn in d.Nodes) if (cn.Start) queue.Enqueue(cn);
            // Breadth-first from every start, taking only wanted nodes whose chain back to a start
            // runs through wanted nodes. A wanted node cut off from the starts is dropped, and so
            // is any node past the cap. For example, with a cap of 3 and four linked wanted nodes,
            // the three nearest the starts are kept.
            while (queue.Count > 0 && kept.Count < max)
            {
                ClassNode cn = queue.Dequeue();
                foreach (ClassNode o in d.Neighbours(cn))
                {
                    // Starts never count against the budget and are never returned. A node reached
                    // twice is kept once, and an unwanted node blocks the path through it.
                    if (o.Start || kept.Contains(o.Local) || !want.Contains(o.Local)) continue;
                    // Stop partway through a node's neighbours once the cap is reached, so the
                    // result never holds more than max nodes.
                    if (kept.Count >= max) break;
                    kept.Add(o.Local);
                    queue.Enqueue(o);
                }
            }
            return kept;
        }

        public static int Spent(Def d, HashSet<string> c) { return d.Nodes.Count(n => !n.Start && c.Contains(n.Local)); }
        public static bool Connected(Def d, ClassNode cn, HashSet<string> c) { return d.Neighbours(cn).Any(o => o.Start || c.Contains(o.Local)); }
        /// <summary>How many other taken nodes would fall away if cn were given back.</summary>
        public static int GoesWith(Def d, ClassNode cn, HashSet<string> c)
        {
            if (!c.Contains(cn.Local)) return 0;
            var after = new HashSet<string>(c, StringComparer.Ordinal);
            after.Remove(cn.Local);
            // Normalize runs here without a cap, so this counts only the nodes cut off from a
            // start, not the ones trimmed by the budget.
            return after.Count - Normalize(d, after).Count;
        }

        /// <summary>The cost of giving nodes back: Progress.CostPerPoint times asc.respec (at least 1), per node given back.</summary>
        public static int RefundCost(int nodes) { return Progress.CostPerPoint * Mathf.Max(1, Mathf.RoundToInt(Tunables.Of("asc.respec"))) * Mathf.Max(0, nodes); }

        public enum Can { Taken, Yes, NoPointsLeft, NotConnected, NotUsable, Start, NotChosen }
        public static Can Check(Player p, Def d, ClassNode cn, HashSet<string> choices = null)
        {
            if (cn == null || d == null) return Can.NotUsable;
            if (cn.Start) return Can.Start;
            if (!Playable(d.Key)) return Can.NotUsable;
            // Under TestFree any class can be tested; otherwise nodes are only taken in the class
            // the character has chosen.
            if (!TestFree && Chosen(p) != d.Key) return Can.NotChosen; // one class a character: the one they have taken
            choices = choices ?? Choices(p, d);
            if (choices.Contains(cn.Local)) return Can.Taken;
            if (!Connected(d, cn, choices)) return Can.NotConnected;
            // The set passed in is already normalized, so its count is the points spent. Starts
            // are never part of it.
            if (choices.Count >= Budget(p, d)) return Can.NoPointsLeft;
            return Can.Yes;
        }

        public static bool Toggle(Def d, ClassNode cn)
        {
            Player p = Player.m_localPlayer;
            if (p == null || d == null || cn == null || cn.Start) return false;
            var c = Choices(p, d);
            bool had = c.Contains(cn.Local);
            if (!TestFree && Chosen(p) != d.Key)
            { p.Message(MessageHud.MessageType.Center, L.Id("ui.class-tree.altar", "This class is taken at the altar in the Halls of Oaths.")); return false; } // one class a character: another class is taken (TestFree lets one be tested directly)
            if (!had && !Playable(d.Key))
            { p.Message(MessageHud.MessageType.Center, L.Id("ui.class-tree.locked", "This class is not open to you yet.")); return false; }
            if (had)
            {
                // Count before giving back, so the nodes that fall away with cn are charged and
                // logged along with it. For example, giving back a node that two others hang from
                // charges three refunds.
                int before = c.Count;
                c.Remove(cn.Local);
                // Normalizing again drops every node that only connected through the one given
                // back, and keeps the set within today's budget.
                c = Normalize(d, c, Budget(p, d));
                // Nothing is saved when the coins can't be paid: the method returns before
                // customData is written. With no Progress loaded, the refund costs nothing.
                if (Progress.Current != null && !Progress.Current.PayCoins(RefundCost(before - c.Count))) return false;
                AscStats.Node(d.Key, false, before - c.Count);
            }
            else
            {
                if (Check(p, d, cn, c) != Can.Yes) return false;
                c.Add(cn.Local); // Check guarantees this lands inside the budget
                AscStats.Node(d.Key, true, 1);
            }
            // TestFree makes the toggled class the chosen one, so AddStats, which reads ActiveKey,
            // counts its nodes.
            if (TestFree) p.m_customData[ActiveKey] = d.Key; // testing around one chosen class
            // Sorted so the same set always saves as the same text.
            p.m_customData[SaveKey(d.Key)] = string.Join(",", c.OrderBy(x => x, StringComparer.Ordinal).ToArray());
            Progress.Current?.RecomputeStats();
            Trinkets.Refresh();
            return true;
        }

        /// <summary>The save key of the class a character has taken, or of none.</summary>
        const string ActiveKey = "pt.sub.active";
        public static bool TestFree;
        /// <summary>
        /// Only counts as chosen when the key still names a loaded class tree.
        /// </summary>
        public static string Chosen(Player p) { string k; return p != null && p.m_customData.TryGetValue(ActiveKey, out k) && Of(k) != null ? k : null; }
        /// <summary>The taken nodes of the local character's chosen class, none once no class is chosen.</summary>
        public static int SpentNow(Player p) { Def d = Of(Chosen(p)); return d == null ? 0 : Spent(d, Choices(p, d)); }
        /// <summary>Clears the character's chosen class. The class's taken nodes remain in the data.</summary>
        public static void Forget(Player p)
        {
            if (p == null) return;
            string key;
            // Forgetting clears only the choice. Saved nodes under SaveKey stay, so choosing the
            // class again brings them back.
            if (p.m_customData.TryGetValue(ActiveKey, out key)) AscStats.Forgotten(key);
            p.m_customData.Remove(ActiveKey);
            Subclasses.Preview = null;
            Progress.Current?.RecomputeStats();
            Trinkets.Refresh();
        }
        /// <summary>Chooses a class by taking the subclass of the same key.</summary>
        public static bool Choose(Player p, string key) { return Subclasses.Activate(p, Subclasses.Find(key)); }
        /// <summary>
        /// The owning class is found from the node's global Id, and the node counts as taken only
        /// if it's among that class's normalized choices.
        /// </summary>
        public static bool Taken(Player p, ClassNode cn) { var d = cn == null ? null : DefOf(cn.Node); return d != null && Choices(p, d).Contains(cn.Local); }

        /// <summary>Adds the mods of the character's taken class nodes into this set.</summary>
        public static void AddStats(StatSet target, Player player)
        {
            string key;
            if (target == null || player == null || !player.m_customData.TryGetValue(ActiveKey, out key)) return;
            Def d = Of(key);
            // A class that stops being playable adds nothing, but its saved nodes stay in the
            // data.
            if (d == null || !Playable(key)) return;
            var c = Choices(player, d);
            // Start nodes and nodes marked Broken add no mods.
            foreach (ClassNode cn in d.Nodes) if (!cn.Start && c.Contains(cn.Local) && !cn.Node.Broken) target.AddAll(cn.Node.Mods);
        }
    }
}
