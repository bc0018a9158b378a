using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BepInEx.Configuration;
using UnityEngine;

namespace PassiveTree
{
    // The tree the passives panel draws. A built-in tree ships inside the dll; a newer one
    // replaces it, and the panel is rebuilt or updated in place from it.
    public static class TreeRemote
    {
        public const string DefaultUrl = Published.Site + "/tree.json";
        public const string DevUrl = Published.Local + "/tree.json";
        public const int MaxBytes = 8 * 1024 * 1024;
        public const int MaxNodes = 8000;
        public const int MaxLocLangs = 12;
        public const int MaxLocRows = 8000;

        static Data current;
        static bool answered;             // a usable tree was read (or the shelf answered there is none newer)
        public static bool AwaitHost;     // the dedicated server will come with the tree it runs

        static ConfigEntry<bool> enabled;

        static bool Wanted
        {
            get { return enabled == null || enabled.Value; }
        }

        static CancellationTokenSource cancellation;
        static Task worker;
        static string source;
        static string home;
        static string hash;         // of the tree on screen right now
        static string etag;
        static string lastText;     // the applied tree's text
        static string cachePath;
        static string cacheDir;
        static double next;
        static int generation;
        static bool started;
        static RemoteStatus.Channel say;
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static readonly ConcurrentQueue<Result> done = new ConcurrentQueue<Result>();
        static Result pending;
        static string pendingPath;

        public static bool Awaited
        {
            get { return AwaitHost || source != null && current == null && !answered; }
        }

        public static bool Active
        {
            get { return current != null; }
        }

        public static bool TryGenerated(out DateTimeOffset at)
        {
            at = default(DateTimeOffset);
            return current != null && DateTimeOffset.TryParse(current.Generated, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out at);
        }

        public static string Revision
        {
            get { return current == null ? "" : current.Revision ?? ""; }
        }

        public static string Balance
        {
            get { return current == null ? "" : current.Balance ?? ""; }
        }

        public static int NodeCount
        {
            get { return current == null ? 0 : current.Nodes.Count; }
        }

        public static int SkippedMods
        {
            get { return current == null ? 0 : current.SkippedMods; }
        }

        public static bool Partial(string id)
        {
            return current != null && id != null && current.Partial.Contains(id);
        }

        public static string CategoryOf(string id)
        {
            string category;
            if (current == null || !current.Categories.TryGetValue(id, out category))
            {
                return null;
            }
            return category;
        }

        static bool SizesSame(Data was, Data now)
        {
            Dictionary<string, NodeSize> sizes = new Dictionary<string, NodeSize>(StringComparer.Ordinal);
            foreach (Node node in was.Nodes)
            {
                sizes[node.Id] = node.Size;
            }
            foreach (Node node in now.Nodes)
            {
                NodeSize size;
                if (!sizes.TryGetValue(node.Id, out size) || size != node.Size)
                {
                    return false;
                }
            }
            return true;
        }

        static bool SameMods(List<Mod> a, List<Mod> b)
        {
            if (a.Count != b.Count)
            {
                return false;
            }
            for (int i = 0; i < a.Count; i++)
            {
                if (a[i].Key != b[i].Key || Math.Abs(a[i].Value - b[i].Value) > 1e-06f)
                {
                    return false;
                }
            }
            return true;
        }

        // What replacing one tree with the other touches: nothing, the numbers, the places, or the shape.
        public static Change Compare(Data was, Data now)
        {
            // With no tree on screen everything has to be built, so the answer is the strongest
            // change.
            if (was == null)
            {
                return Change.Structure;
            }

            Dictionary<string, Node> olds = new Dictionary<string, Node>(was.Nodes.Count, StringComparer.Ordinal);
            foreach (Node node in was.Nodes)
            {
                olds[node.Id] = node;
            }
            // Counted after the dictionary collapses duplicate ids, so a repeated id in the old
            // list shows up as a count mismatch and forces a rebuild.
            if (olds.Count != now.Nodes.Count)
            {
                return Change.Structure;
            }

            // Links are compared as a set of keys from Tree.LinkKey, so reordering the link list
            // changes nothing; whether a reversed pair counts as the same link depends on LinkKey.
            HashSet<string> links = new HashSet<string>(StringComparer.Ordinal);
            foreach (string[] l in was.Links)
            {
                links.Add(Tree.LinkKey(l[0], l[1]));
            }
            foreach (string[] l in now.Links)
            {
                if (!links.Remove(Tree.LinkKey(l[0], l[1])))
                {
                    return Change.Structure;
                }
            }
            // Anything left over was linked before and is not linked now.
            if (links.Count > 0)
            {
                return Change.Structure;
            }

            Change change = Change.None;
            foreach (Node node in now.Nodes)
            {
                Node then;
                if (!olds.TryGetValue(node.Id, out then))
                {
                    return Change.Structure;
                }
                int before = then.Options == null ? 0 : then.Options.Count;
                int count = node.Options == null ? 0 : node.Options.Count;
                // Changes to the number of choices or to the mastery role alter what the panel
                // builds for a node, so they cannot be patched in place.
                if (before != count || then.MasteryId != node.MasteryId || then.MasteryNotable != node.MasteryNotable)
                {
                    return Change.Structure;
                }
                for (int i = 0; i < count; i++)
                {
                    // Options are matched by position: swapping two choices is a structural change
                    // even if the set is the same.
                    if (then.Options[i].Name != node.Options[i].Name || then.Options[i].Id != node.Options[i].Id)
                    {
                        return Change.Structure;
                    }
                }
                string oldCat, newCat;
                if ((was.Categories.TryGetValue(node.Id, out oldCat) ? oldCat : null) != (now.Categories.TryGetValue(node.Id, out newCat) ? newCat : null))
                {
                    return Change.Structure;
                }
                // A move only counts beyond half a unit (squared distance 0.25), so rounding noise
                // in coordinates does not trigger a relayout; for example a shift of (0.3, 0.3)
                // gives 0.18 and is ignored.
                if (then.Size != node.Size || (then.Pos - node.Pos).sqrMagnitude > 0.25f)
                {
                    change |= Change.Geometry;
                }
                if (then.Name != node.Name || then.Extra != node.Extra || then.Icon != node.Icon || then.Category != node.Category
                    || then.DefaultChoice != node.DefaultChoice || !SameMods(then.Mods, node.Mods))
                {
                    change |= Change.Numbers;
                }
                // Stops comparing options as soon as numbers are already known to differ.
                for (int i = 0; i < count && (change & Change.Numbers) == 0; i++)
                {
                    if (!SameMods(then.Options[i].Mods, node.Options[i].Mods) || then.Options[i].Icon != node.Options[i].Icon)
                    {
                        change |= Change.Numbers;
                    }
                }
            }

            // Curves are only compared when no node moved; once geometry changed they are
            // reapplied anyway.
            if ((change & Change.Geometry) == 0)
            {
                if (was.Curves.Count != now.Curves.Count)
                {
                    change |= Change.Geometry;
                }
                else
                {
                    foreach (KeyValuePair<string, Vector2> curve in now.Curves)
                    {
                        Vector2 old;
                        if (!was.Curves.TryGetValue(curve.Key, out old) || (old - curve.Value).sqrMagnitude > 0.25f)
                        {
                            change |= Change.Geometry;
                            break;
                        }
                    }
                }
            }
            return change;
        }

        /// <summary>
        /// Uses the same half-unit threshold as Compare; nodes new to the tree are not listed,
        /// since they have no old place.
        /// </summary>
        public static List<string> Moved(Data was, Data now)
        {
            Dictionary<string, Vector2> places = new Dictionary<string, Vector2>(StringComparer.Ordinal);
            foreach (Node node in was.Nodes)
            {
                places[node.Id] = node.Pos;
            }
            List<string> moved = new List<string>();
            foreach (Node node in now.Nodes)
            {
                Vector2 place;
                if (places.TryGetValue(node.Id, out place) && (place - node.Pos).sqrMagnitude > 0.25f)
                {
                    moved.Add(node.Id);
                }
            }
            return moved;
        }

        /// <summary>
        /// Only nodes already on screen are moved; with a structural change this would leave new
        /// nodes out, so it is meant for geometry-only changes.
        /// </summary>
        public static void MoveInPlace(Data data)
        {
            foreach (Node node in data.Nodes)
            {
                Node shown;
                if (Tree.Nodes.TryGetValue(node.Id, out shown))
                {
                    shown.Pos = node.Pos;
                    shown.Size = node.Size;
                }
            }
            L.FromTree(data.Loc);
            foreach (KeyValuePair<string, Vector2> curve in data.Curves)
            {
                Tree.LinkCurve[curve.Key] = curve.Value;
            }
        }

        /// <summary>
        /// Copies text and effects into the node objects already on screen so open references stay
        /// valid; choices are only patched when both sides have the same count, which Compare
        /// guarantees for a Numbers-only change.
        /// </summary>
        public static void ApplyInPlace(Data data)
        {
            Tunables.Adopt(data.Knobs);
            foreach (Node node in data.Nodes)
            {
                Node shown;
                if (!Tree.Nodes.TryGetValue(node.Id, out shown))
                {
                    continue;
                }
                shown.Name = node.Name;
                shown.Extra = node.Extra;
                shown.Icon = node.Icon;
                shown.Category = node.Category;
                shown.DefaultChoice = node.DefaultChoice;
                shown.Tags.Clear();
                shown.Tags.AddRange(node.Tags);
                shown.TopicTerms.Clear();
                shown.TopicTerms.AddRange(node.TopicTerms);
                shown.Mods.Clear();
                shown.Mods.AddRange(node.Mods);
                if (shown.Options != null && node.Options != null && shown.Options.Count == node.Options.Count)
                {
                    for (int i = 0; i < node.Options.Count; i++)
                    {
                        shown.Options[i].Extra = node.Options[i].Extra;
                        shown.Options[i].Icon = node.Options[i].Icon;
                        shown.Options[i].Mods.Clear();
                        shown.Options[i].Mods.AddRange(node.Options[i].Mods);
                    }
                }
            }
            // Taken after all nodes are patched so the snapshot reflects the whole new tree.
            Tree.Resnapshot();
        }

        public static void Adopt(Data data)
        {
            current = data;
            Tunables.Adopt(data != null ? data.Knobs : null);
        }

        public static bool MarkedBroken(string id)
        {
            return current != null && id != null && current.Broken.Contains(id);
        }

        /// <summary>
        /// Rebuilds the on-screen tree from scratch: reset first, then nodes, then links, because
        /// Connect works on node ids that must already be registered.
        /// </summary>
        public static void Build()
        {
            Data data = current;
            if (data == null)
            {
                return;
            }
            Tree.Reset();
            // Gates are free in any tree from a file; PendingLoss reads this flag to decide which
            // nodes next to the root are reachable without allocation.
            Tree.FreeGates = true;
            foreach (Node node in data.Nodes)
            {
                Tree.Nodes[node.Id] = node;
            }
            foreach (string[] l in data.Links)
            {
                Tree.Connect(l[0], l[1]);
            }
            L.FromTree(data.Loc);
            foreach (KeyValuePair<string, Vector2> curve in data.Curves)
            {
                Tree.LinkCurve[curve.Key] = curve.Value;
            }
            foreach (string hidden in data.Hidden)
            {
                Tree.HiddenLinks.Add(hidden);
            }
            // Signed last, after nodes, links, curves and hidden links are all in place.
            Tree.Sign();
            if (Plugin.Log != null) Plugin.Log.LogInfo(string.Format("[Tree] дерево из панели: узлов {0}, связей {1}", data.Nodes.Count, data.Links.Count)
                + ", версия " + data.Revision
                + (data.SkippedMods > 0 ? string.Format(", пропущено эффектов {0} (эта сборка их не знает: {1})", data.SkippedMods, string.Join(", ", data.SkippedNames.ToArray())) : ""));
        }

        /// <summary>
        /// Rejects a file with no object root, no nodes, more than MaxNodes nodes, a node that is
        /// not an object, an empty or repeated id, a link that is not a pair, or no "root" node;
        /// every other bad field is trimmed, dropped or defaulted instead.
        /// </summary>
        public static bool Parse(string text, out Data data, out string error)
        {
            data = null;
            error = null;
            object parsed;
            try
            {
                parsed = Json.Parse(text);
            }
            catch (Exception e)
            {
                error = "не разобрать JSON: " + e.Message;
                return false;
            }

            Dictionary<string, object> root = parsed as Dictionary<string, object>;
            if (root == null)
            {
                error = "ожидался объект";
                return false;
            }
            List<object> nodes = Get(root, "nodes") as List<object>;
            if (nodes == null || nodes.Count == 0)
            {
                error = "в файле нет узлов";
                return false;
            }
            if (nodes.Count > MaxNodes)
            {
                error = "узлов больше, чем мод примет";
                return false;
            }

            Data d = new Data
            {
                Revision = Str(root, "revision", 96),
                Base = Str(root, "base", 96),
                Min = Str(root, "min", 32),
                Balance = Str(root, "balance", 16),
                Generated = Str(root, "generated", 40)
            };

            Dictionary<string, object> knobs = Get(root, "knobs") as Dictionary<string, object>;
            if (knobs != null)
            {
                foreach (KeyValuePair<string, object> knob in knobs)
                {
                    if (Tunables.Find(knob.Key) == null)
                    {
                        continue;
                    }
                    // Knobs accept numbers and booleans (true as 1, false as 0); anything else
                    // becomes NaN and is dropped, as are values beyond ±10000.
                    double value = knob.Value is double ? (double)knob.Value : knob.Value is bool ? ((bool)knob.Value ? 1 : 0) : double.NaN;
                    if (!double.IsNaN(value) && !double.IsInfinity(value) && !(Math.Abs(value) > 10000d))
                    {
                        d.Knobs[knob.Key] = (float)value;
                    }
                }
            }

            List<object> broken = Get(root, "broken") as List<object>;
            if (broken != null)
            {
                foreach (object item in broken)
                {
                    string id = item as string;
                    // At most 2000 ids of 1 to 64 characters; extras are dropped silently.
                    if (id != null && id.Length > 0 && id.Length <= 64 && d.Broken.Count < 2000)
                    {
                        d.Broken.Add(id);
                    }
                }
            }

            Dictionary<string, object> loc = Get(root, "loc") as Dictionary<string, object>;
            if (loc != null)
            {
                foreach (KeyValuePair<string, object> lang in loc)
                {
                    // Caps both the language count and the rows per language so one file cannot
                    // grow the tables without bound.
                    if (d.Loc.Count >= MaxLocLangs)
                    {
                        break;
                    }
                    Dictionary<string, object> rows = lang.Value as Dictionary<string, object>;
                    if (rows == null)
                    {
                        continue;
                    }
                    Dictionary<string, string> table = new Dictionary<string, string>(StringComparer.Ordinal);
                    foreach (KeyValuePair<string, object> row in rows)
                    {
                        if (table.Count >= MaxLocRows)
                        {
                            break;
                        }
                        string key = row.Key;
                        string value = row.Value as string;
                        if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(value) && key.Length <= 400 && value.Length <= 400)
                        {
                            table[key] = value;
                        }
                    }
                    // A language left with no usable rows is not recorded at all.
                    if (table.Count > 0)
                    {
                        d.Loc[lang.Key] = table;
                    }
                }
            }

            HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (object item in nodes)
            {
                Dictionary<string, object> raw = item as Dictionary<string, object>;
                if (raw == null)
                {
                    error = "узел: ожидался объект";
                    return false;
                }
                // Ids are cut at 64 characters before the duplicate check, so two long ids sharing
                // a 64-character prefix are reported as a repeat.
                string id = Str(raw, "id", 64);
                if (id.Length == 0 || !ids.Add(id))
                {
                    error = "узел без имени или повтор: " + id;
                    return false;
                }
                Node node = new Node
                {
                    Id = id,
                    Name = Str(raw, "name", 160),
                    Extra = Empty(Str(raw, "extra", 400)),
                    Icon = Empty(Str(raw, "icon", 64)),
                    Size = Size(Str(raw, "size", 16)),
                    Branch = BranchOf(Str(raw, "branch", 32)),
                    Pos = new Vector2((float)Num(raw, "x"), (float)Num(raw, "y")),
                    Category = Empty(Str(raw, "cat", 160)),
                    MasteryId = Empty(Str(raw, "masteryId", 96)),
                    DefaultChoice = (int)Num(raw, "defaultChoice")
                };
                // A portal with no name of its own gets a fixed one.
                if (node.Size == NodeSize.Portal && (node.Name.Length == 0 || node.Name == id))
                {
                    node.Name = "Knowledge Portal";
                }
                foreach (string tag in Strings(raw, "tags"))
                {
                    node.Tags.Add(tag);
                }
                foreach (string topic in Strings(raw, "topics"))
                {
                    node.TopicTerms.Add(topic);
                }
                object notable = Get(raw, "masteryNotable");
                // Only a notable can be a mastery notable; the flag is ignored on other sizes.
                node.MasteryNotable = node.Size == NodeSize.Notable && notable is bool && (bool)notable;
                List<string> unlocks = Strings(raw, "masteryUnlocks");
                if (unlocks.Count > 0)
                {
                    node.MasteryUnlocks = unlocks;
                }
                // The skip counter is shared by the whole file, so a change in it across this one
                // call shows that this node lost at least one effect.
                int skippedBefore = d.SkippedMods;
                Mods(raw, "mods", node.Mods, d);
                if (d.SkippedMods != skippedBefore)
                {
                    d.Partial.Add(id);
                }
                List<object> options = Get(raw, "options") as List<object>;
                if (options != null)
                {
                    node.Options = new List<NodeOption>();
                    foreach (object o in options)
                    {
                        Dictionary<string, object> rawOption = o as Dictionary<string, object>;
                        if (rawOption == null)
                        {
                            continue;
                        }
                        NodeOption option = new NodeOption
                        {
                            Name = Str(rawOption, "name", 160),
                            Extra = Empty(Str(rawOption, "extra", 400)),
                            Id = Empty(Str(rawOption, "id", 24)),
                            Icon = Empty(Str(rawOption, "icon", 64))
                        };
                        // Effects skipped inside choices count toward SkippedMods but do not mark
                        // the node as partial.
                        Mods(rawOption, "mods", option.Mods, d);
                        node.Options.Add(option);
                    }
                    if (node.Options.Count == 0)
                    {
                        // An empty choices list is stored as null, so the rest of the code only
                        // ever sees null or a non-empty list.
                        node.Options = null;
                    }
                }
                string category = Empty(Str(raw, "catId", 96));
                if (category != null)
                {
                    d.Categories[id] = category;
                }
                d.Nodes.Add(node);
            }

            List<object> linkList = Get(root, "links") as List<object>;
            if (linkList != null)
            {
                foreach (object item in linkList)
                {
                    List<object> pair = item as List<object>;
                    if (pair == null || pair.Count < 2)
                    {
                        error = "связь: ожидалась пара узлов";
                        return false;
                    }
                    string from = pair[0] as string;
                    string to = pair[1] as string;
                    // A link to an unknown node is dropped rather than failing the file; this
                    // relies on every node having been read first.
                    if (from != null && to != null && ids.Contains(from) && ids.Contains(to))
                    {
                        d.Links.Add(new string[] { from, to });
                    }
                }
            }

            Dictionary<string, object> curves = Get(root, "linkCurve") as Dictionary<string, object>;
            if (curves != null)
            {
                foreach (KeyValuePair<string, object> curve in curves)
                {
                    List<object> point = curve.Value as List<object>;
                    if (point != null && point.Count >= 2)
                    {
                        // Non-numeric coordinates read as 0 rather than failing.
                        d.Curves[curve.Key] = new Vector2((float)Double(point[0]), (float)Double(point[1]));
                    }
                }
            }

            List<object> hidden = Get(root, "hiddenLinks") as List<object>;
            if (hidden != null)
            {
                foreach (object item in hidden)
                {
                    string key = item as string;
                    if (key != null)
                    {
                        d.Hidden.Add(key);
                    }
                }
            }

            // Checked last, after everything is read, since ids only holds every node once the
            // node loop has finished.
            if (!ids.Contains("root"))
            {
                error = "в дереве нет центра (root)";
                return false;
            }
            data = d;
            return true;
        }

        /// <summary>
        /// Reuses Mods by wrapping the one row in a list under a throwaway key and a throwaway
        /// Data, so skipped-effect counts from this call are discarded.
        /// </summary>
        public static bool ParseMod(Dictionary<string, object> row, out Mod mod)
        {
            mod = default(Mod);
            if (row == null)
            {
                return false;
            }
            List<Mod> parsed = new List<Mod>();
            Dictionary<string, object> wrapper = new Dictionary<string, object> { { "m", new List<object> { row } } };
            // Fails when the row was skipped for an unknown stat or condition, or dropped for a
            // bad value, leaving nothing in the list.
            if (Mods(wrapper, "m", parsed, new Data()) || parsed.Count != 1)
            {
                return false;
            }
            mod = parsed[0];
            return true;
        }

        // Reads the effects under one field; answers whether any had to be skipped.
        static bool Mods(Dictionary<string, object> raw, string field, List<Mod> into, Data data)
        {
            bool skipped = false;
            List<object> rows = Get(raw, field) as List<object>;
            if (rows == null)
            {
                return false;
            }

            foreach (object item in rows)
            {
                Dictionary<string, object> row = item as Dictionary<string, object>;
                if (row == null)
                {
                    continue;
                }
                string stat = Str(row, "stat", 64);
                double value = Double(Get(row, "value"));
                // A value that is missing or not a number reads as 0 and is kept; only non-finite
                // or out-of-range numbers drop the effect, and they are not counted as skipped.
                if (double.IsNaN(value) || double.IsInfinity(value) || Math.Abs(value) > 1e+06)
                {
                    continue;
                }
                if (!Enum.IsDefined(typeof(Stat), stat))
                {
                    skipped = true;
                    data.Skipped(stat);
                    continue;
                }

                object more = Get(row, "more");
                bool isMore = more is bool && (bool)more;
                string formName = Str(row, "form", 8);
                // A "more" flag set to true wins over the form field.
                Form form = isMore ? Form.More
                    : formName == "flat" ? Form.Flat
                    : formName == "inc" ? Form.Increased
                    : formName == "more" ? Form.More
                    : Form.None;
                Stat key;
                // Reached only for names Enum.IsDefined already accepted, so this throw marks a
                // stat the enum has that Attrs.ParseStat does not take; it escapes Parse's JSON
                // catch and reaches the caller of Parse.
                if (!Attrs.ParseStat(stat, out key))
                {
                    throw new ArgumentException("неизвестный эффект: " + stat);
                }
                Mod mod = new Mod(key, (float)value, false) { Form = form };

                List<Gate> gates = new List<Gate>();
                bool badGate = false;
                // A gate is either an event gate (an "after" trigger, optionally narrowed to
                // NextAttackAfter) or a plain condition; any unknown name or a None value marks
                // the whole effect as unusable instead of dropping only the gate.
                void AddGate(string name, string after, float number, string aim)
                {
                    Subject scope = Subject.None;
                    if (!string.IsNullOrEmpty(aim))
                    {
                        if (!Enum.TryParse(aim, out scope) || scope == Subject.None) { badGate = true; return; }
                    }
                    if (!string.IsNullOrEmpty(after))
                    {
                        Trigger ev;
                        if (!Enum.TryParse(after, out ev) || ev == Trigger.None) { badGate = true; return; }
                        Gate g = Gate.On(ev, number, scope);
                        if (name == "NextAttackAfter") { g.When = Condition.NextAttackAfter; }
                        gates.Add(g);
                        return;
                    }
                    Condition c;
                    if (!Enum.TryParse(name, out c) || c == Condition.None) { badGate = true; return; }
                    gates.Add(new Gate(c, number, scope));
                }

                string cond = Str(row, "cond", 32);
                string afterName = Str(row, "after", 32);
                if (cond.Length > 0 || afterName.Length > 0)
                {
                    AddGate(cond, afterName, (float)Num(row, "threshold"), Str(row, "over", 32));
                }
                List<object> conds = Get(row, "conds") as List<object>;
                if (conds != null)
                {
                    foreach (object c in conds)
                    {
                        Dictionary<string, object> entry = c as Dictionary<string, object>;
                        if (entry == null)
                        {
                            continue;
                        }
                        string name = Str(entry, "cond", 32);
                        string ev = Str(entry, "after", 32);
                        if (name.Length == 0 && ev.Length == 0)
                        {
                            continue;
                        }
                        // Entries in "conds" that repeat a condition or trigger already added are
                        // skipped, so the single "cond"/"after" pair takes precedence over a
                        // duplicate in the list.
                        if (name.Length > 0 && gates.Exists(x => !x.IsEvent && x.When.ToString() == name))
                        {
                            continue;
                        }
                        if (ev.Length > 0 && gates.Exists(x => x.IsEvent && x.After.ToString() == ev))
                        {
                            continue;
                        }
                        AddGate(name, ev, (float)Num(entry, "threshold"), Str(entry, "over", 32));
                    }
                }
                if (badGate)
                {
                    skipped = true;
                    data.Skipped("условие " + (cond.Length > 0 ? cond : afterName));
                    continue;
                }
                if (gates.Count > 0)
                {
                    mod.Gates = gates.ToArray();
                }

                double cooldown = Num(row, "cooldown");
                double cap = Num(row, "cap");
                // Cooldown and cap are only set for positive values within range; a missing field
                // reads as 0 and leaves them unset.
                if (!double.IsNaN(cooldown) && cooldown > 0d && cooldown < 100000d)
                {
                    mod.Cooldown = (float)cooldown;
                }
                if (!double.IsNaN(cap) && cap > 0d && cap < 1e+06)
                {
                    mod.Cap = (float)cap;
                }

                List<Subject> overs = new List<Subject>();
                bool badOver = false;
                void AddOver(string name)
                {
                    Subject s;
                    if (!Enum.TryParse(name, out s) || s == Subject.None) { badOver = true; return; }
                    // Repeated subjects are kept once.
                    if (!overs.Contains(s)) { overs.Add(s); }
                }

                string subject = Str(row, "subject", 32);
                if (subject.Length > 0)
                {
                    AddOver(subject);
                }
                List<object> subjects = Get(row, "subjects") as List<object>;
                if (subjects != null)
                {
                    foreach (object o in subjects)
                    {
                        string name = o as string;
                        if (!string.IsNullOrEmpty(name))
                        {
                            AddOver(name);
                        }
                    }
                }
                if (badOver)
                {
                    skipped = true;
                    // Names only the single "subject" in the skip list, even when the bad name
                    // came from "subjects".
                    data.Skipped("уточнение " + subject);
                    continue;
                }
                if (overs.Count > 0)
                {
                    mod.Overs = overs.ToArray();
                }

                string origin = Str(row, "source", 64);
                if (origin.Length > 0)
                {
                    double per = Num(row, "per");
                    // An effect paid for by another source needs a positive rate up to 1e6; a
                    // missing "per" reads as 0 and skips the effect.
                    if (double.IsNaN(per) || per <= 0d || per > 1e+06)
                    {
                        skipped = true;
                        data.Skipped("за счёт " + origin);
                        continue;
                    }
                    Stat sourceStat;
                    AffixSource affix;
                    // A stat name is tried first, so a name valid both as a stat and as an affix
                    // source counts as a stat.
                    if (Enum.IsDefined(typeof(Stat), origin) && Attrs.ParseStat(origin, out sourceStat))
                    {
                        mod.From = AffixSource.Stat;
                        mod.Source = sourceStat;
                    }
                    else if (Enum.TryParse(origin, out affix) && affix != AffixSource.None && affix != AffixSource.Stat)
                    {
                        mod.From = affix;
                    }
                    else
                    {
                        skipped = true;
                        data.Skipped("за счёт " + origin);
                        continue;
                    }
                    mod.Per = (float)per;
                }
                into.Add(mod);
            }

            // Extra projectiles given flat and unconditionally count for the effects that scale with them.
            float extra = 0f;
            // Runs over every effect in the list so far, not only those read in this call, and is
            // done after the loop because the per-node effects need the total from the whole list.
            foreach (Mod m in into)
            {
                // Only unconditional, flat, positive projectile effects count; for example flat +1
                // projectile and +2 arrows give a count of 3.
                if ((m.Key == Stat.ExtraProjectiles || m.Key == Stat.ExtraArrows || m.Key == Stat.ExtraBolts)
                    && m.Gates == null && m.From == AffixSource.None
                    && (m.Form == Form.None || m.Form == Form.Flat) && m.Value > 0f)
                {
                    extra += m.Value;
                }
            }
            for (int i = 0; i < into.Count; i++)
            {
                if (into[i].From == AffixSource.AdditionalProjectilesFromNode)
                {
                    Mod m = into[i];
                    m.Count = extra;
                    into[i] = m;
                }
            }
            return skipped;
        }

        static object Get(Dictionary<string, object> d, string key)
        {
            object value;
            return d.TryGetValue(key, out value) ? value : null;
        }

        static string Str(Dictionary<string, object> d, string key, int limit)
        {
            string value = Get(d, key) as string;
            if (value == null)
            {
                return "";
            }
            // Over-long strings are cut to the limit rather than rejected.
            return value.Length > limit ? value.Substring(0, limit) : value;
        }

        static string Empty(string v)
        {
            return string.IsNullOrEmpty(v) ? null : v;
        }

        static double Double(object v)
        {
            if (v is double)
            {
                return (double)v;
            }
            // Anything that is neither a number nor true reads as 0, so a missing field and an
            // explicit 0 cannot be told apart.
            return v is bool && (bool)v ? 1 : 0;
        }

        static double Num(Dictionary<string, object> d, string key)
        {
            return Double(Get(d, key));
        }

        static List<string> Strings(Dictionary<string, object> d, string key)
        {
            List<string> values = new List<string>();
            List<object> list = Get(d, key) as List<object>;
            if (list != null)
            {
                foreach (object item in list)
                {
                    string value = item as string;
                    if (value != null && value.Length > 0 && value.Length <= 96)
                    {
                        values.Add(value);
                    }
                }
            }
            return values;
        }

        static NodeSize Size(string name)
        {
            // An unknown or empty size falls back to Small; Enum.IsDefined also checks the exact
            // case.
            if (!Enum.IsDefined(typeof(NodeSize), name))
            {
                return NodeSize.Small;
            }
            return (NodeSize)Enum.Parse(typeof(NodeSize), name);
        }

        static Branch BranchOf(string name)
        {
            if (!Enum.IsDefined(typeof(Branch), name))
            {
                return Branch.Core;
            }
            return (Branch)Enum.Parse(typeof(Branch), name);
        }

        // ---- PENDING: THE UPDATE WINDOW -------------------------------------------------

        public static bool HasUpdate { get { return pending != null && pending.Hash != hash; } }
        public static string UpdateRevision { get { return pending == null || pending.Data == null ? null : pending.Data.Revision; } }
        public static event Action UpdateChanged;
        static string Where
        {
            get
            {
                if (WebConfig.Dev)
                {
                    return WebConfig.Shelf(DevUrl);
                }

                return WebConfig.Shelf(DefaultUrl);
            }
        }
        static bool Headless { get { return Env.Headless; } }
        static bool ByButton { get { return false; } }

        public static void ApplyUpdate()
        {
            if (!HasUpdate)
            {
                return;
            }

            Result r = pending;
            r.Pending = false;
            r.Local = false;
            r.Generation = generation;
            r.Message = "Tree refreshed";
            r.Button = true;

            // Written through to disk before the result is queued, so a restart after this keeps
            // the accepted tree even if Tick never runs.
            try { if (home != null) { Save(cachePath, home, r.Text, r.ETag, CancellationToken.None); keptHash = r.Hash; } }
            catch (Exception e) { if (Plugin.Log != null) Plugin.Log.LogWarning("[Tree] кэш нового дерева не записан: " + e.Message); }
            done.Enqueue(r);

            try { if (UpdateChanged != null) UpdateChanged(); }
            catch { }
        }

        // An update that has reached the screen closes the window.
        static void PendingApplied(Result r)
        {
            // Only the exact pending text closes the window; applying some other tree leaves the
            // update waiting.
            if (pending == null || r == null || pending.Hash != r.Hash)
            {
                return;
            }

            pending = null;

            // The file of the waiting tree is only removed once the tree has reached the screen.
            try { if (pendingPath != null && File.Exists(pendingPath)) File.Delete(pendingPath); }
            catch (Exception e) { if (Plugin.Log != null) Plugin.Log.LogWarning("[Tree] файл ждущего дерева не убран: " + e.Message); }

            try { if (UpdateChanged != null) UpdateChanged(); }
            catch { }
        }

        // How the pending tree treats one node: left as it is, changed, or gone.
        public static Diff PendingDiff(string id)
        {
            Diff d;
            return HasUpdate && pendingDiff.TryGetValue(id, out d) ? d : Diff.None;
        }

        public enum Diff { None, Changed, Removed }
        static readonly Dictionary<string, Diff> pendingDiff = new Dictionary<string, Diff>(StringComparer.Ordinal);

        /// <summary>
        /// Fills the per-node marks for the waiting tree. Nodes that exist only in the new tree get
        /// no mark, and position or size changes are left out on purpose.
        /// </summary>
        static void Differ(Data was, Data now)
        {
            pendingDiff.Clear();
            if (was == null || now == null)
            {
                return;
            }

            // Keyed by the new tree, although the name says old; a lookup miss means the node was
            // removed.
            Dictionary<string, Node> olds = new Dictionary<string, Node>(now.Nodes.Count, StringComparer.Ordinal);
            foreach (Node node in now.Nodes)
            {
                olds[node.Id] = node;
            }

            foreach (Node then in was.Nodes)
            {
                Node node;
                if (!olds.TryGetValue(then.Id, out node))
                {
                    pendingDiff[then.Id] = Diff.Removed;
                    continue;
                }

                // What the passive says and what it gives, short of where it stands. The
                // options count too: a node that gained a choice reads differently.
                bool changed = then.Name != node.Name || !SameMods(then.Mods, node.Mods)
                    || (then.Options == null ? 0 : then.Options.Count) != (node.Options == null ? 0 : node.Options.Count)
                    || (was.Categories.TryGetValue(then.Id, out string oldCat) ? oldCat : null) != (now.Categories.TryGetValue(then.Id, out string newCat) ? newCat : null);
                // Bounded by the new tree's count; the count check above already forces a
                // difference when the counts differ, so indexing the old list stays in range.
                for (int i = 0; !changed && i < (node.Options == null ? 0 : node.Options.Count); i++)
                {
                    changed = then.Options[i].Name != node.Options[i].Name
                        || !SameMods(then.Options[i].Mods, node.Options[i].Mods);
                }
                if (changed)
                {
                    pendingDiff[then.Id] = Diff.Changed;
                }
            }
        }

        [Flags] public enum Change { None = 0, Numbers = 1, Geometry = 2, Structure = 4 }

        // How many allocated passives taking the pending tree would clear.
        public static int PendingLoss(Progress p)
        {
            Data now = HasUpdate && pending != null ? pending.Data : null;
            if (now == null || p == null)
            {
                return 0;
            }

            Dictionary<string, Node> olds = new Dictionary<string, Node>(StringComparer.Ordinal);
            foreach (Node x in now.Nodes)
            {
                olds[x.Id] = x;
            }
            Dictionary<string, List<string>> adj = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            void Link(string from, string to)
            {
                List<string> a;
                if (!adj.TryGetValue(from, out a))
                {
                    adj[from] = a = new List<string>();
                }
                a.Add(to);
            }
            foreach (string[] l in now.Links)
            {
                Link(l[0], l[1]);
                Link(l[1], l[0]);
            }

            List<string> gs;
            HashSet<string> gates = adj.TryGetValue("root", out gs) ? new HashSet<string>(gs, StringComparer.Ordinal) : new HashSet<string>();
            bool free = Tree.FreeGates;
            HashSet<string> lost = new HashSet<string>(StringComparer.Ordinal);

            bool Passable(string id)
            {
                // A node is walkable when it is allocated and still exists, or when it is a free
                // gate next to the root.
                return p.Allocated.Contains(id) && !lost.Contains(id) || free && gates.Contains(id);
            }

            // Without remembered identities nothing can be matched across trees, so every
            // allocated node except root is counted as lost.
            if (!p.RemembersIdentities)
            {
                int all = 0;
                foreach (string n in p.Allocated)
                {
                    if (n != "root")
                    {
                        all++;
                    }
                }
                if (Plugin.Log != null) Plugin.Log.LogInfo(string.Format("[Tree] окно обновления: сохранение без слепков - снимется всё ({0})", all));
                return all;
            }

            foreach (string n in p.Allocated)
            {
                if (n != "root" && !olds.ContainsKey(n))
                {
                    lost.Add(n);
                }
            }

            if (!Progress.FreeAllocation && !WebConfig.Dev)
            {
                List<string> portals = new List<string>();
                foreach (Node g in now.Nodes)
                {
                    if (g.Size == NodeSize.Portal && Passable(g.Id))
                    {
                        portals.Add(g.Id);
                    }
                }

                // A breadth-first walk from root through walkable nodes; every reachable portal
                // leads to every other reachable portal, which is why the list is collected first.
                HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal) { "root" };
                Queue<string> q = new Queue<string>();
                q.Enqueue("root");
                while (q.Count > 0)
                {
                    string u = q.Dequeue();
                    IEnumerable<string> near = adj.TryGetValue(u, out List<string> sorted) ? (IEnumerable<string>)sorted : new List<string>();
                    Node here;
                    if (olds.TryGetValue(u, out here) && here.Size == NodeSize.Portal)
                    {
                        near = near.Concat(portals);
                    }
                    foreach (string next2 in near)
                    {
                        if (Passable(next2) && seen.Add(next2))
                        {
                            q.Enqueue(next2);
                        }
                    }
                }
                foreach (string n in p.Allocated)
                {
                    // A free gate never counts as lost even when unreached, matching Passable.
                    if (n != "root" && !lost.Contains(n) && !seen.Contains(n) && (!free || !gates.Contains(n)))
                    {
                        lost.Add(n);
                    }
                }
            }

            if (Plugin.Log != null) Plugin.Log.LogInfo(string.Format("[Tree] окно обновления: снимется узлов {0}", lost.Count));
            return lost.Count;
        }

        static void SetPending(Result r)
        {
            // Ignores the tree already shown and a repeat of the one already waiting, so the marks
            // and log are not redone.
            if (r == null || r.Hash == hash || pending != null && pending.Hash == r.Hash)
            {
                return;
            }
            pending = r;
            try
            {
                Differ(current, r.Data);
            }
            catch (Exception e)
            {
                if (Plugin.Log != null) Plugin.Log.LogWarning("[Tree] сравнение с новым деревом: " + e.Message);
            }
            if (Plugin.Log != null) Plugin.Log.LogInfo("[Tree] новое дерево: версия " + (r.Data == null ? null : r.Data.Revision) + ", встаёт сразу");
            // An update is applied straight away, so "pending" only lasts until the next Tick
            // drains the queue.
            ApplyUpdate();
        }

        static bool FromHost(Result r) { return r.Host; }

        // The file as it came, so another mod can pass it on.
        public static string Text { get { return lastText; } }
        public static string TextHash { get { return hash; } }

        public static event Action Applied;

        static bool hold;
        static string keptHash;

        public static bool Hold
        {
            get { return hold; }
            set
            {
                // Releasing the hold clears the wait so the next Tick checks right away.
                if (hold == value) return;
                hold = value;
                if (!hold) next = 0;
            }
        }

        /// <summary>
        /// Only parses and queues; the tree changes on screen on the main thread in Tick. Text
        /// equal to what is shown counts as an answer with no work.
        /// </summary>
        public static void Take(string text, string why, bool local, bool host = false)
        {
            if (!started || string.IsNullOrEmpty(text))
            {
                return;
            }
            string take = WebConfig.Hash(text);
            if (take == hash)
            {
                answered = true;
                return;
            }
            string e;
            Data d;
            if (!Parse(text, out d, out e))
            {
                if (Plugin.Log != null) Plugin.Log.LogWarning("[Tree] " + why + ": файл не разобрался (" + e + ")");
                // A file that cannot be parsed still counts as an answer, so Awaited stops holding
                // the panel back.
                answered = true;
                return;
            }
            done.Enqueue(new Result { Generation = generation, Text = text, Hash = take, Data = d, Message = why, Local = local, Host = host });
        }

        public static void UseBuiltin(string why)
        {
            answered = true;
            // Without a tree from a file the built-in tree is already shown, so nothing needs
            // rebuilding.
            if (current == null)
            {
                return;
            }
            current = null;
            hash = null;
            lastText = null;
            if (Plugin.Log != null) Plugin.Log.LogInfo("[Tree] " + why);
            Plugin.RebuildTree(true);
            try { if (Applied != null) Applied(); }
            catch (Exception e) { if (Plugin.Log != null) Plugin.Log.LogWarning("[Tree] " + e.Message); }
        }

        static string shipped;
        static bool shippedRead;
        static Data shippedData;
        static bool shippedParsed;

        public static string Shipped
        {
            get
            {
                if (shippedRead)
                {
                    return shipped;
                }
                // Set before reading so a missing or broken resource is only tried once; later
                // calls return null.
                shippedRead = true;
                try
                {
                    using (Stream output = typeof(TreeRemote).Assembly.GetManifestResourceStream("PassiveTree.tree.json.gz"))
                    {
                        if (output == null)
                        {
                            return null;
                        }
                        using (GZipStream unzip = new GZipStream(output, CompressionMode.Decompress))
                        {
                            shipped = Read(unzip, MaxBytes);
                        }
                    }
                }
                catch (Exception e)
                {
                    if (Plugin.Log != null) Plugin.Log.LogWarning("[Tree] Вшитое дерево не читается: " + e.Message);
                }
                return shipped;
            }
        }

        static Data ShippedData
        {
            get
            {
                if (shippedParsed)
                {
                    return shippedData;
                }
                shippedParsed = true;
                string s = Shipped;
                Data d;
                string e;
                if (!string.IsNullOrEmpty(s) && Parse(s, out d, out e))
                {
                    shippedData = d;
                }
                return shippedData;
            }
        }

        // Whether one tree was generated no earlier than the other.
        static bool Fresher(Data now, Data than)
        {
            // A tree with no date never counts as fresher than a dated one, while any dated tree
            // beats one with no date; with nothing to compare against, any tree wins.
            if (than == null) return true;
            if (!DateTimeOffset.TryParse(now.Generated, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTimeOffset n)) return false;
            if (!DateTimeOffset.TryParse(than.Generated, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTimeOffset t)) return true;
            return n >= t;
        }

        public static void Bind(ConfigFile config)
        {

            cacheDir = Path.GetDirectoryName(config.ConfigFilePath);
            cachePath = Path.Combine(cacheDir, "prirazo.pathofselnotix.tree.json");
        }

        public static void Begin()
        {
            started = true;
            say = RemoteStatus.Register("дерево", () => source == null ? 0 : next - clock.Elapsed.TotalSeconds, () => next = 0);
            Restart();

            // Queued after Restart so it carries the new generation and is not thrown away in
            // Tick.
            Take(Shipped, "Дерево из сборки: опубликованное на день выпуска", true, false);
        }

        static void KeepApplied(Result r)
        {
            // ByButton is always false here, so this method never saves.
            if (!ByButton || FromHost(r) || home == null || cachePath == null || r.Text == null || r.Hash == keptHash)
            {
                return;
            }

            try
            {
                Save(cachePath, home, r.Text, r.Local ? null : r.ETag, CancellationToken.None);
                keptHash = r.Hash;
            }
            catch (Exception e)
            {
                if (Plugin.Log != null) Plugin.Log.LogWarning("[Tree] применённое дерево не записано: " + e.Message);
            }
        }

        static Data appliedAtStart;
        static string appliedText;

        static bool RestoreApplied()
        {
            string kept;
            Data previous;

            try
            {
                if (cachePath == null || !File.Exists(cachePath) || home == null)
                {
                    return false;
                }
                using (FileStream output = File.OpenRead(cachePath))
                {
                    // Allows 2048 bytes on top of the tree for the cache header that
                    // WebConfig.Cache wraps around it.
                    kept = Read(output, MaxBytes + 2048);
                }
                if (!WebConfig.ReadCache(kept, home, MaxBytes, out string text, out string tag) || !Parse(text, out previous, out string error))
                {
                    return false;
                }
                appliedAtStart = previous;
                appliedText = text;
                keptHash = WebConfig.Hash(text);
                done.Enqueue(new Result { Generation = generation, Text = text, Hash = WebConfig.Hash(text), ETag = tag, Data = previous, Local = true, Restore = true, Message = "Your applied tree was restored from disk" });
                return true;
            }
            catch (Exception e)
            {
                if (Plugin.Log != null) Plugin.Log.LogWarning("[Tree] применённое дерево не читается: " + e.Message);
                return false;
            }
        }

        static bool RestorePrevious()
        {
            if (!Plugin.Veteran)
            {
                return false;
            }
            string kept;
            Data previous;

            try
            {
                using (Stream output = typeof(TreeRemote).Assembly.GetManifestResourceStream("PassiveTree.tree-prev.json.gz"))
                {
                    if (output == null)
                    {
                        return false;
                    }
                    using (GZipStream unzip = new GZipStream(output, CompressionMode.Decompress))
                    {
                        kept = Read(unzip, MaxBytes);
                    }
                }
                string e;
                if (!Parse(kept, out previous, out e))
                {
                    return false;
                }
                appliedAtStart = previous;
                appliedText = kept;
                done.Enqueue(new Result { Generation = generation, Text = kept, Hash = WebConfig.Hash(kept), Data = previous, Local = true, Restore = true, Message = "No cache: the previous tree from build 4.6.1 is in place" });
                return true;
            }
            catch (Exception e)
            {
                if (Plugin.Log != null) Plugin.Log.LogWarning("[Tree] прошлое дерево из сборки не читается: " + e.Message);
                return false;
            }
        }

        static void Restart()
        {
            if (!started)
            {
                return;
            }
            pending = null;
            // Bumping the generation first makes every result queued by the old worker stale
            // before the old worker is even cancelled.
            generation++;
            if (cancellation != null)
            {
                cancellation.Cancel();
            }
            source = null;
            hash = null;
            etag = null;
            lastText = null;
            next = 0;

            // Dev and release shelves keep separate cache files so switching does not apply one's
            // tree as the other's.
            cachePath = Path.Combine(cacheDir, "prirazo.pathofselnotix" + (WebConfig.Dev ? ".dev-tree.json" : ".tree.json"));
            pendingPath = Path.Combine(cacheDir, "prirazo.pathofselnotix.tree-new.json");

            Uri added;

            home = WebConfig.Url(Where, out added) ? added.AbsoluteUri : null;
            if (!WebConfig.AutoUpdate)
            {
                if (Plugin.Log != null) Plugin.Log.LogInfo("[Tree] Автообновление выключено: сайт не опрашивается; дерево - применённое с диска или из сборки.");
                return;
            }
            if (Wanted)
            {
                string where = Where;
                if (string.IsNullOrWhiteSpace(where))
                {
                    if (Plugin.Log != null) Plugin.Log.LogInfo("[Tree] Дерево едет в сборке; сайт по нему не опрашивается.");
                    return;
                }
                Uri uri;
                if (!WebConfig.Url(where, out uri))
                {
                    if (Plugin.Log != null) Plugin.Log.LogWarning("[Tree] Адрес в сборке не годится; дерево берётся из сборки.");
                    return;
                }
                source = uri.AbsoluteUri;
                if (Plugin.Log != null) Plugin.Log.LogInfo("[Tree] Проверка дерева каждые " + WebConfig.TreeSeconds.ToString() + " сек" + (WebConfig.Dev ? " (дев-полка)" : "") + ": " + uri.GetLeftPart(UriPartial.Path));
            }
            else
            {
                bool loaded = current != null;
                // Turning the feature off drops the tree from file and rebuilds only if one was on
                // screen.
                current = null;
                if (loaded)
                {
                    Plugin.RebuildTree(true);
                }
                if (Plugin.Log != null) Plugin.Log.LogInfo("[Tree] Отключено: дерево берётся из сборки.");
            }
        }

        public static void Tick()
        {
            Result r;
            // Results from a worker that belongs to an earlier Restart carry an older generation
            // and are dropped here, so a fetch started against one shelf can never land after the
            // user switches to another.
            while (done.TryDequeue(out r))
            {
                if (r.Generation != generation || !started)
                {
                    continue;
                }
                // A tree offered as an update: one that changes nothing is taken as it is,
                // a newer one becomes the pending update, an older one is dropped.
                if (r.Pending)
                {
                    // An update that changes nothing is turned into a plain result and goes down
                    // the normal path below.
                    if (r.Data != null && current != null && Compare(current, r.Data) == Change.None)
                    {
                        r.Pending = false;
                        r.Local = false;
                    }
                    else if (r.Data != null && Fresher(r.Data, ShippedData))
                    {
                        SetPending(r);
                        continue;
                    }
                    else
                    {
                        answered = true;
                        continue;
                    }
                }
                // ByButton is always false, so restore is always false and every local tree must
                // be at least as fresh as the one shown.
                bool restore = ByButton && r.Local && r.Restore;
                if (r.Local && !restore && r.Data != null && !Fresher(r.Data, current))
                {
                    answered = true;
                    continue;
                }
                // A tree from the shelf that is older than the one in the build is not taken.
                if (r.Data != null && !r.Local && !FromHost(r) && !Fresher(r.Data, ShippedData) && !r.Button)
                {
                    answered = true;
                    RemoteStatus.Say(say, L.Id("ui.tree-remote.the-tree-on-the-shelf", "the tree on the shelf is older than the build - keeping the one that shipped"),
                        false);
                    continue;
                }
                if (r.Data != null && r.Hash != hash)
                {
                    Data was = current;
                    // With nothing on screen yet the tree must be built in full, whatever Compare
                    // would say.
                    Change change = Tree.Nodes.Count == 0 ? Change.Structure : Compare(current, r.Data);
                    // The new tree becomes current before any rebuild, because Build reads
                    // current.
                    current = r.Data;
                    hash = r.Hash;
                    lastText = r.Text;
                    answered = true;
                    if (!r.Local)
                    {
                        etag = r.ETag;
                    }

                    KeepApplied(r);

                    PendingApplied(r);

                    // A new shape rebuilds the tree; numbers and places are updated in place.
                    if ((change & Change.Structure) != 0)
                    {
                        Plugin.RebuildTree(true);
                    }

                    else if (change != Change.None)
                    {
                        if ((change & Change.Numbers) != 0)
                        {
                            ApplyInPlace(r.Data);
                            Plugin.RefreshNumbers();
                        }
                        if ((change & Change.Geometry) != 0)
                        {
                            List<string> moved = Moved(was, r.Data);
                            bool sizes = SizesSame(was, r.Data);
                            MoveInPlace(r.Data);
                            // A size change or a move the panel cannot follow falls back to a
                            // rebuild that keeps the view.
                            if (!sizes || !PassiveTree.UI.TreeWindow.NodesMoved(moved))
                            {
                                Plugin.RebuildTree(false);
                            }
                        }
                    }
                    if (Plugin.Log != null) Plugin.Log.LogInfo(string.Format("[Tree] {0}; узлов {1}, версия {2}, правка: {3}", r.Message, r.Data.Nodes.Count, r.Data.Revision, change));
                    try
                    {
                        if (Applied != null) Applied();
                    }
                    catch (Exception e)
                    {
                        if (Plugin.Log != null) Plugin.Log.LogWarning("[Tree] " + e.Message);
                    }
                    RemoteStatus.Say(say, change == Change.None ? L.Id("ui.tree-remote.newer-file-same-tree", "newer file, same tree") : string.Format(Word(change), r.Data.Nodes.Count));
                }
                else if (r.Data == null)
                {
                    // A warning counts as an answer; a plain message, such as a progress note,
                    // does not end the wait.
                    if (r.Warning)
                    {
                        answered = true;
                    }
                    LogOnce.Say("[Tree]", r.Message, r.Warning);
                    RemoteStatus.Say(say, Short(L.T(r.Message)), r.Warning);
                }
                else
                {
                    // Keeps the previous ETag when the answer carries none.
                    etag = r.ETag ?? etag;
                    RemoteStatus.Say(say, L.Id("ui.tree-remote.no-changes", "no changes"));
                }
            }
            // Only one check runs at a time, and none while held or with no source.
            if (!started || hold || source == null || clock.Elapsed.TotalSeconds < next || (worker != null && !worker.IsCompleted))
            {
                return;
            }

            // Spread scatters the interval so many clients do not check at the same moment.
            next = clock.Elapsed.TotalSeconds + WebConfig.Spread(WebConfig.TreeSeconds);
            if (cancellation != null)
            {
                cancellation.Dispose();
            }
            cancellation = new CancellationTokenSource();
        }

        static string Word(Change change)
        {
            switch (change)
            {
                case Change.Geometry:
                    return L.Id("ui.tree-remote.nodes-moved-in-total", "nodes moved, {0} in total");
                case Change.Numbers:
                    return L.Id("ui.tree-remote.numbers-unchanged-nodes", "numbers unchanged, {0} nodes");
                default:
                    return L.Id("ui.tree-remote.updated-nodes", "updated, {0} nodes");
            }
        }

        // The status line shows only the first sentence of a message.
        static string Short(string message)
        {
            int cut = message.IndexOf('.');
            // A message starting with a dot or having none is shown whole.
            return cut <= 0 ? message : message.Substring(0, cut);
        }

        static void Post(int gen, string message, bool warning = false)
        {
            done.Enqueue(new Result { Generation = gen, Message = message, Warning = warning });
        }

        static string Read(Stream stream, int limit)
        {
            using (MemoryStream stored = new MemoryStream())
            {
                byte[] buffer = new byte[16384];
                int got;
                while ((got = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Checked before writing, so the stored bytes never exceed the limit; the
                    // limit counts bytes, not characters.
                    if (stored.Length + got > limit)
                    {
                        throw new InvalidDataException("файл слишком велик");
                    }
                    stored.Write(buffer, 0, got);
                }
                // Invalid UTF-8 is replaced rather than raising, and a leading byte-order mark is
                // not stripped.
                return new UTF8Encoding(false, false).GetString(stored.ToArray());
            }
        }

        static void Save(string path, string address, string text, string tag, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // Writes to a unique temporary file and swaps it in, so a failed or cancelled write
            // never leaves a half-written cache.
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(temporary, WebConfig.Cache(address, text, tag), new UTF8Encoding(false));
                token.ThrowIfCancellationRequested();
                if (File.Exists(path))
                {
                    File.Replace(temporary, path, null);
                }
                else
                {
                    File.Move(temporary, path);
                }
            }
            finally
            {
                // Removes the temporary file only if the swap did not consume it.
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
        }


        /// <summary>
        /// A small hand-rolled reader: it assumes well-formed input and lets out-of-range indexing
        /// or number parsing throw, which Parse turns into an error message.
        /// </summary>
        static class Json
        {
            public static object Parse(string s)
            {
                int i = 0;
                return Value(s, ref i);
            }

            static void Ws(string s, ref int i)
            {
                while (i < s.Length && char.IsWhiteSpace(s[i]))
                {
                    i++;
                }
            }

            static object Value(string s, ref int i)
            {
                Ws(s, ref i);
                if (i >= s.Length)
                {
                    return null;
                }
                char c = s[i];
                if (c == '{')
                {
                    // Keys compare with the default comparer; a repeated key keeps the last value.
                    Dictionary<string, object> map = new Dictionary<string, object>();
                    i++;
                    for (; ; )
                    {
                        Ws(s, ref i);
                        if (s[i] == '}')
                        {
                            i++;
                            return map;
                        }
                        string key = Str(s, ref i);
                        Ws(s, ref i);
                        // The colon is skipped without being checked, so any single character
                        // after a key is accepted as the separator.
                        i++;            // the colon
                        map[key] = Value(s, ref i);
                        Ws(s, ref i);
                        // A comma is optional here: members with no comma between them are still
                        // read, and a trailing comma before the closing brace is accepted.
                        if (s[i] == ',')
                        {
                            i++;
                        }
                    }
                }
                if (c == '[')
                {
                    List<object> list = new List<object>();
                    i++;
                    for (; ; )
                    {
                        Ws(s, ref i);
                        if (s[i] == ']')
                        {
                            i++;
                            return list;
                        }
                        list.Add(Value(s, ref i));
                        Ws(s, ref i);
                        if (s[i] == ',')
                        {
                            i++;
                        }
                    }
                }
                if (c == '"')
                {
                    return Str(s, ref i);
                }
                // Literals are matched by prefix only, so "trueX" yields true and leaves the X for
                // the caller to trip over.
                if (s.Length - i >= 4 && s.Substring(i, 4) == "true")
                {
                    i += 4;
                    return true;
                }
                if (s.Length - i >= 5 && s.Substring(i, 5) == "false")
                {
                    i += 5;
                    return false;
                }
                if (s.Length - i >= 4 && s.Substring(i, 4) == "null")
                {
                    i += 4;
                    return null;
                }
                // Anything not recognised above is read as a number from the run of number
                // characters; an empty run makes double.Parse throw.
                int start = i;
                while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0)
                {
                    i++;
                }
                return double.Parse(s.Substring(start, i - start), CultureInfo.InvariantCulture);
            }

            static string Str(string s, ref int i)
            {
                StringBuilder text = new StringBuilder();
                i++;            // the opening quote
                while (s[i] != '"')
                {
                    if (s[i] == '\\')
                    {
                        i++;
                        char escaped = s[i];
                        if (escaped == 'u')
                        {
                            text.Append((char)int.Parse(s.Substring(i + 1, 4), NumberStyles.HexNumber));
                            i += 5;
                            continue;
                        }
                        // Only \t and \n are translated; every other escaped character, including
                        // the quote and backslash, stands for itself, so \r, \b and \f come out as
                        // the letters r, b and f.
                        text.Append(escaped == 't' ? '\t' : escaped == 'n' ? '\n' : escaped);
                        i++;
                        continue;
                    }
                    text.Append(s[i]);
                    i++;
                }
                // Steps past the closing quote.
                i++;
                return text.ToString();
            }
        }

        public sealed class Data
        {
            public int SkippedMods;
            public void Skipped(string what)
            {
                SkippedMods++;
                // Up to MaxLocLangs distinct names are kept for the log; the count keeps rising
                // past that.
                if (what != null && SkippedNames.Count < MaxLocLangs && !SkippedNames.Contains(what))
                {
                    SkippedNames.Add(what);
                }
            }
            public string Revision = "";
            public string Base = "";
            public string Min = "";
            public string Balance = "";
            public string Generated = "";
            public readonly List<Node> Nodes = new List<Node>();
            public readonly List<string[]> Links = new List<string[]>();
            public readonly Dictionary<string, Vector2> Curves = new Dictionary<string, Vector2>();
            public readonly HashSet<string> Hidden = new HashSet<string>();
            public readonly Dictionary<string, string> Categories = new Dictionary<string, string>(StringComparer.Ordinal);
            public readonly Dictionary<string, float> Knobs = new Dictionary<string, float>(StringComparer.Ordinal);
            public readonly HashSet<string> Broken = new HashSet<string>(StringComparer.Ordinal);
            /// <summary>
            /// Language keys ignore case, so two entries differing only in case collapse and the
            /// later one wins.
            /// </summary>
            public readonly Dictionary<string, Dictionary<string, string>> Loc = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            public readonly List<string> SkippedNames = new List<string>();
            public readonly HashSet<string> Partial = new HashSet<string>(StringComparer.Ordinal);
        }

        sealed class Result
        {
            public int Generation;
            public string Text;
            public string Hash;
            public string ETag;
            public string Message;
            public Data Data;
            public bool Warning;
            public bool Local;
            public bool Host;
            public bool Pending;
            public bool Restore;
            public bool Button;
        }
    }
}
