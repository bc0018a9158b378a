/*
 * Turns a player's allocation into a short pasteable text code and reads one back. Of gathers the
 * allocated tree nodes, mastery choices, path, ascendancy and its nodes into pipe-separated
 * fields; Fields trims trailing blanks, and Pack deflates the result and encodes it as URL-safe
 * base64 behind Prefix. TryRead finds the prefix inside any pasted text, and Unpack reverses the
 * packing with size caps before the fields are split into a Build. WithMeta rewrites only the name
 * and author of an existing code. Check, PathFit and ClassFit then compare a decoded Build against
 * the current tree, path and ascendancy, and PathSaid and ClassSaid turn that comparison into
 * player-facing sentences.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace PassiveTree
{
    // A build is a string. One line of text, that somebody sends and another pastes,
    // holds a whole allocation — nodes, choices, name, author.
    //
    // Packed rather than written out. Format:
    //
    //     Prefix + base64url( deflate( 1 | treeVersion | nodes | choices | modVersion | name | author | path | class | classNodes ) )
    //
    // The leading '1' tells the reader which layout travelled: a code with another one
    // is refused instead of misread. Choices are checked against the node's own
    // options, so a renamed option is reported, not guessed.
    //
    // Fields after the nodes may be absent: a code written before them is still read.
    public static class BuildCode
    {
        public const string Prefix = "POV1-";
        /// <summary>
        /// Upper bound on the encoded text Unpack will accept, checked before any base64 decoding.
        /// </summary>
        private const int MaxPacked = 16384;
        /// <summary>
        /// Upper bound on decompressed bytes, so a small code cannot inflate into an unbounded
        /// string.
        /// </summary>
        private const int MaxText = 131072;

        /// <summary>
        /// Returns "" when there is no progress or no allocated node besides root, so callers get
        /// no code at all for an empty build.
        /// </summary>
        public static string Of(Progress pr, string name = "", string author = "")
        {
            if (pr == null)
                return "";

            // Sorting ordinally makes the same allocation always produce the same node field,
            // whatever order Allocated holds.
            List<string> ids = pr.Allocated
                .Where(id => id != "root" && Tree.Nodes.ContainsKey(id))
                .OrderBy(id => id, StringComparer.Ordinal)
                .ToList();
            if (ids.Count == 0)
                return "";

            var choices = new List<string>();
            foreach (string id in ids)
            {
                Node node = Tree.Nodes[id];
                // Only mastery nodes carry a choice; an out-of-range or negative choice is left
                // out instead of written.
                if (!node.IsMastery)
                    continue;
                int choice = pr.ChoiceOf(id);
                if (choice >= 0 && choice < node.Options.Count)
                {
                    string option = node.Options[choice].Id;
                    // An option with no Id is written by position, e.g. "#2", which OptionIndex
                    // reads back.
                    choices.Add(id + "=" + (string.IsNullOrEmpty(option) ? "#" + choice : option));
                }
            }

            // Slot order is fixed: layout marker, tree version, nodes, choices, mod version, name,
            // author; path, class and class nodes follow below.
            var parts = new List<string>
            {
                "1", "5", string.Join(",", ids), string.Join(",", choices), "6.0.15",
                NameField(name), NameField(author)
            };

            Subclasses.Def sub = Subclasses.Active;
            // A legacy ascendancy is written as none, matching KnownClass, which treats legacy
            // ones as unknown on reading.
            if (sub != null && sub.Legacy)
                sub = null;
            ClassTrees.Def classTree = ClassTrees.Of(sub?.Key);

            parts.Add(TreePaths.Chosen?.Key ?? "");
            parts.Add(sub?.Key ?? "");
            parts.Add(classTree != null
                ? string.Join(",", ClassTrees.Choices(Player.m_localPlayer, classTree).OrderBy(x => x, StringComparer.Ordinal))
                : "");

            return Prefix + Pack(Fields(parts));
        }

        /// <summary>
        /// Drops trailing empty fields but never below six, then widens eight or nine fields to
        /// ten, so path, class and class nodes travel as a group. Example: author, path, class all
        /// empty gives six fields; only a path set gives count 8, raised to 10 and padded with "".
        /// Pads parts in place when count exceeds it.
        /// </summary>
        private static string Fields(List<string> parts)
        {
            int count = parts.Count;
            while (count > 6 && parts[count - 1].Length == 0)
                count--;
            if (count > 7 && count < 10)
                count = 10;
            while (parts.Count < count)
                parts.Add("");
            return string.Join("|", parts.GetRange(0, count));
        }

        /// <summary>
        /// Every failure sets a localized message in error, leaves build null and returns false;
        /// true means at least one node was read.
        /// </summary>
        public static bool TryRead(string code, out Build build, out string error)
        {
            build = null;
            error = null;
            code = (code ?? "").Trim();
            if (code.Length == 0)
            {
                error = L.Id("ui.build-code.the-clipboard-is-empty", "The clipboard is empty.");
                return false;
            }

            // The prefix is matched case-insensitively anywhere in the text, so a code pasted
            // inside a chat line is still found.
            int start = code.IndexOf(Prefix, StringComparison.OrdinalIgnoreCase);
            if (start < 0)
            {
                error = L.Id("ui.build-code.that-is-not-a-build", "That is not a build code.");
                return false;
            }
            code = code.Substring(start + Prefix.Length);
            int end = 0;
            // The code ends at the first character outside the base64url alphabet and '-', which
            // trims trailing punctuation or words.
            while (end < code.Length && IsCodeChar(code[end]))
                end++;
            code = code.Substring(0, end);

            string text;
            // Malformed base64 or deflate data throws; both that and a null from the size caps
            // report the same damaged-code message.
            try
            {
                text = Unpack(code);
            }
            catch (Exception)
            {
                text = null;
            }
            if (text == null)
            {
                error = L.Id("ui.build-code.the-code-is-incomplete-or", "The code is incomplete or damaged.");
                return false;
            }

            string[] fields = text.Split('|');
            // A layout marker other than "1", or fewer than three fields, is refused rather than
            // misread.
            if (fields.Length < 3 || fields[0] != "1")
            {
                error = L.Id("ui.build-code.the-code-comes-from-another", "The code comes from another version of the mod.");
                return false;
            }

            build = new Build();
            // An unparsable tree version leaves TreeVersion at 0 without failing the read.
            int.TryParse(fields[1], out build.TreeVersion);
            foreach (string id in fields[2].Split(','))
            {
                // Empty entries from a blank node field are skipped; duplicate ids are kept as
                // written.
                if (id.Length > 0)
                    build.Nodes.Add(id);
            }
            if (fields.Length > 3)
            {
                foreach (string pair in fields[3].Split(','))
                {
                    int eq = pair.IndexOf('=');
                    // Pairs without '=' or with nothing before it are ignored; a repeated key
                    // keeps the last value.
                    if (eq > 0)
                        build.Options[pair.Substring(0, eq)] = pair.Substring(eq + 1);
                }
            }
            if (fields.Length > 4)
                build.ModVersion = fields[4].Trim();
            if (fields.Length > 5)
                build.Name = fields[5].Trim();
            if (fields.Length > 6)
                build.Author = fields[6].Trim();
            if (fields.Length > 7)
                build.Path = fields[7].Trim();
            if (fields.Length > 8)
                build.Class = fields[8].Trim();
            // Class nodes are only read when a class is named, and each id is kept once.
            if (fields.Length > 9 && build.Class.Length > 0)
            {
                foreach (string raw in fields[9].Split(','))
                {
                    string id = raw.Trim();
                    if (id.Length > 0 && !build.ClassNodes.Contains(id))
                        build.ClassNodes.Add(id);
                }
            }

            // A code with no nodes is refused even if every other field decoded.
            if (build.Nodes.Count == 0)
            {
                error = L.Id("ui.build-code.the-code-holds-no-nodes", "The code holds no nodes.");
                build = null;
                return false;
            }
            return true;
        }

        private static bool IsCodeChar(char ch)
        {
            return char.IsLetterOrDigit(ch) || ch == '-' || ch == '_';
        }

        /// <summary>
        /// Keeps a free-text value from breaking the layout: '|' would start a new field and line
        /// breaks would split the one-line code. The result is cut to 48 characters.
        /// </summary>
        private static string NameField(string name)
        {
            name = (name ?? "").Replace('|', '/').Replace('\n', ' ').Replace('\r', ' ').Trim();
            return name.Length <= 48 ? name : name.Substring(0, 48);
        }

        public static string WithName(string code, string name)
        {
            return WithMeta(code, name, null);
        }

        /// <summary>
        /// Rewrites the name and, unless author is null, the author of a code while keeping every
        /// other field. On any decoding problem the extracted code is returned unchanged, and ""
        /// when no prefix is found.
        /// </summary>
        public static string WithMeta(string code, string name, string author)
        {
            code = Extract(code);
            if (code.Length == 0)
                return code;

            string text;
            try
            {
                text = Unpack(code.Substring(Prefix.Length));
            }
            catch (Exception)
            {
                return code;
            }
            if (text == null)
                return code;

            var parts = new List<string>(text.Split('|'));
            if (parts.Count < 3 || parts[0] != "1")
                return code;
            // Older codes may stop before the name or author slots, so they are padded to seven
            // before being overwritten.
            while (parts.Count < 7)
                parts.Add("");

            parts[5] = NameField(name);
            if (author != null)
                parts[6] = NameField(author);
            return Prefix + Pack(Fields(parts));
        }

        /// <summary>
        /// Returns the prefix plus the run of code characters after it, or "" when the prefix is
        /// absent; the prefix comes back in its canonical case whatever case was pasted.
        /// </summary>
        public static string Extract(string text)
        {
            text = text ?? "";
            int start = text.IndexOf(Prefix, StringComparison.OrdinalIgnoreCase);
            if (start < 0)
                return "";
            int end = start + Prefix.Length;
            while (end < text.Length && IsCodeChar(text[end]))
                end++;
            return Prefix + text.Substring(start + Prefix.Length, end - start - Prefix.Length);
        }

        /// <summary>
        /// Compares a decoded build against the current tree and ascendancy data without changing
        /// either; a null build gives an empty Fit that is not Outdated.
        /// </summary>
        public static Fit Check(Build b)
        {
            var fit = new Fit();
            if (b == null)
                return fit;

            var known = new HashSet<string>(StringComparer.Ordinal);
            foreach (string id in b.Nodes)
            {
                if (Tree.Nodes.ContainsKey(id))
                    known.Add(id);
                else if (!fit.Removed.Contains(id))
                    fit.Removed.Add(id);
            }

            // An option counts as changed when its node still exists but is no longer a mastery or
            // no longer has that option. Options on unknown nodes are not listed here.
            foreach (KeyValuePair<string, string> option in b.Options)
            {
                Node node;
                if (Tree.Nodes.TryGetValue(option.Key, out node) && (!node.IsMastery || OptionIndex(node, option.Value) < 0))
                    fit.Changed.Add(option.Key);
            }

            // Breadth-first walk from root through nodes the build holds; when FreeGates is set,
            // gate nodes are crossed even if the build does not hold them. Known nodes the walk
            // never reaches are reported as cut off.
            var reached = new HashSet<string>(StringComparer.Ordinal);
            var queue = new Queue<string>();
            queue.Enqueue("root");
            reached.Add("root");
            while (queue.Count > 0)
            {
                Node node;
                if (!Tree.Nodes.TryGetValue(queue.Dequeue(), out node))
                    continue;
                foreach (string next in TreeTraversal.Outgoing(node))
                {
                    if ((known.Contains(next) || (Tree.FreeGates && Tree.IsGate(next))) && reached.Add(next))
                        queue.Enqueue(next);
                }
            }
            foreach (string id in known)
            {
                if (!reached.Contains(id))
                    fit.CutOff.Add(id);
            }

            // PathGone only when a path was named and it no longer exists.
            fit.PathGone = b.Path.Length > 0 && TreePaths.Find(b.Path) == null;

            if (b.Class.Length > 0)
            {
                ClassTrees.Def tree = KnownClass(b);
                fit.ClassGone = tree == null;
                if (tree != null)
                {
                    var kept = new List<string>();
                    foreach (string id in b.ClassNodes)
                    {
                        ClassTrees.ClassNode node = tree.Local(id);
                        // Start nodes are not reported as kept, so a stored start node is reported
                        // as removed along with ids the tree no longer has.
                        if (node == null || node.Start)
                            fit.ClassRemoved.Add(id);
                        else
                            kept.Add(id);
                    }
                    // The nodes Normalize returns as connected are kept; any remaining kept node
                    // is reported as cut off.
                    HashSet<string> connected = ClassTrees.Normalize(tree, kept, -1);
                    foreach (string id in kept)
                    {
                        if (!connected.Contains(id))
                            fit.ClassCutOff.Add(id);
                    }
                }
            }
            return fit;
        }

        /// <summary>
        /// A class is known only if it exists and is not legacy; both Check and ClassFit rely on
        /// this test.
        /// </summary>
        private static ClassTrees.Def KnownClass(Build b)
        {
            Subclasses.Def sub = Subclasses.Find(b.Class);
            if (sub != null && !sub.Legacy)
                return ClassTrees.Of(b.Class);
            return null;
        }

        /// <summary>
        /// None when the build names no path, Gone when it no longer exists, Free when the player
        /// has not chosen yet, else Yours or Other by identity of the definitions.
        /// </summary>
        public static Seat PathFit(Build b)
        {
            if (b == null || b.Path.Length == 0)
                return Seat.None;
            TreePaths.Def path = TreePaths.Find(b.Path);
            if (path == null)
                return Seat.Gone;
            TreePaths.Def chosen = TreePaths.Chosen;
            if (chosen == null)
                return Seat.Free;
            return ReferenceEquals(chosen, path) ? Seat.Yours : Seat.Other;
        }

        /// <summary>
        /// Checks run in order: no class, unknown class, closed for this player unless bypassed,
        /// same as the active one, another active one, wrong path, otherwise free to take.
        /// </summary>
        public static Seat ClassFit(Build b)
        {
            if (b == null || b.Class.Length == 0)
                return Seat.None;
            if (KnownClass(b) == null)
                return Seat.Gone;
            Subclasses.Def sub = Subclasses.Find(b.Class);
            Subclasses.Def active = Subclasses.Active;
            if (!Subclasses.Allowed(sub) && !Subclasses.Bypass.Contains(sub.Key))
                return Seat.Closed;
            if (ReferenceEquals(active, sub))
                return Seat.Yours;
            if (active != null)
                return Seat.Other;
            if (!Subclasses.PathFits(sub))
                return Seat.WrongPath;
            return Seat.Free;
        }

        /// <summary>
        /// The path was found, so PathFit can only return Free, Other or Yours here; the default
        /// branch is the Yours case.
        /// </summary>
        public static string PathSaid(Build b)
        {
            TreePaths.Def path = TreePaths.Find(b?.Path);
            if (path == null)
                return "";
            switch (PathFit(b))
            {
                case Seat.Free:
                    return string.Format(L.Id("ui.builds.path-free", "Path: {0}. You have not chosen a path yet: the code does not choose it for you."), path.Shown);
                case Seat.Other:
                    return string.Format(L.Id("ui.builds.path-other", "Path: {0}. You walk {1}: the tree nodes are still shown, your path stays."), path.Shown, TreePaths.Chosen.Of);
                default:
                    return string.Format(L.Id("ui.builds.path-yours", "Path: {0}, the same as yours."), path.Shown);
            }
        }

        /// <summary>
        /// KnownClass already succeeded, so ClassFit cannot return None or Gone; the default branch
        /// is the Free case.
        /// </summary>
        public static string ClassSaid(Build b)
        {
            ClassTrees.Def tree = b == null || b.Class.Length == 0 ? null : KnownClass(b);
            if (tree == null)
                return "";
            Subclasses.Def sub = Subclasses.Find(b.Class);
            switch (ClassFit(b))
            {
                case Seat.Yours:
                    return string.Format(L.Id("ui.builds.class-yours", "Ascendancy: {0}, the same as yours. Its nodes: {1} of {2} taken."), sub.Shown, ClassNodesHeld(b, tree), ClassNodesKnown(b, tree));
                case Seat.Closed:
                    string why = Link.Explain(Subclasses.GateOf(sub), sub.Title) ?? L.Id("ui.class.early-access", "Early access — get it on Discord.");
                    return string.Format(L.Id("ui.builds.class-closed", "Ascendancy: {0}. It is closed for you and a code does not open it: {1} The rest of the build works."), sub.Shown, why);
                case Seat.Other:
                    return string.Format(L.Id("ui.builds.class-other", "Ascendancy: {0}. Yours is {1}: its nodes are not for this character, the rest of the build works."), sub.Shown, Subclasses.Active.Shown);
                case Seat.WrongPath:
                    return string.Format(L.Id("ui.builds.class-wrong-path", "Ascendancy: {0}. It belongs to the {1} path: its nodes are not for this character, the rest of the build works."), sub.Shown, TreePaths.Find(Subclasses.PathOf(sub))?.Of ?? Subclasses.PathOf(sub));
                default:
                    return string.Format(L.Id("ui.builds.class-free", "Ascendancy: {0}. It is taken at the altar in the Halls of Oaths, a code does not give it."), sub.Shown);
            }
        }

        /// <summary>
        /// Counts stored class nodes that still exist and are not start nodes, the denominator
        /// shown next to ClassNodesHeld.
        /// </summary>
        private static int ClassNodesKnown(Build b, ClassTrees.Def tree)
        {
            return b.ClassNodes.Count(x =>
            {
                ClassTrees.ClassNode node = tree.Local(x);
                return node != null && !node.Start;
            });
        }

        /// <summary>
        /// Counts stored class nodes the local player has already chosen in this tree.
        /// </summary>
        private static int ClassNodesHeld(Build b, ClassTrees.Def tree)
        {
            HashSet<string> held = ClassTrees.Choices(Player.m_localPlayer, tree);
            return b.ClassNodes.Count(held.Contains);
        }

        /// <summary>
        /// Resolves an option token to its index, or -1. "#n" is positional: with three options
        /// "#2" gives 2 and "#3" gives -1; any other token matches an option Id.
        /// </summary>
        public static int OptionIndex(Node n, string token)
        {
            if (n?.Options == null || string.IsNullOrEmpty(token))
                return -1;
            if (token[0] == '#')
            {
                int index;
                if (!int.TryParse(token.Substring(1), out index) || index < 0 || index >= n.Options.Count)
                    return -1;
                return index;
            }
            return n.Options.FindIndex(o => o.Id == token);
        }

        private static string Pack(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            using (var output = new MemoryStream())
            {
                using (var deflate = new DeflateStream(output, CompressionLevel.Optimal, true))
                    deflate.Write(bytes, 0, bytes.Length);
                // Turns standard base64 into the URL-safe form without padding, so the code
                // survives links and has no '=' or '/'.
                return Convert.ToBase64String(output.ToArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            }
        }

        private static string Unpack(string code)
        {
            if (code.Length == 0 || code.Length > MaxPacked)
                return null;
            string base64 = code.Replace('-', '+').Replace('_', '/');
            // Restores the padding Pack stripped: a length of 10 leaves 2, so "==" is added. A
            // remainder of 1 cannot come from base64, so the code is rejected.
            switch (base64.Length % 4)
            {
                case 2:
                    base64 += "==";
                    break;
                case 3:
                    base64 += "=";
                    break;
                case 1:
                    return null;
            }
            using (var input = new MemoryStream(Convert.FromBase64String(base64)))
            using (var deflate = new DeflateStream(input, CompressionMode.Decompress))
            using (var output = new MemoryStream())
            {
                byte[] buffer = new byte[4096];
                int total = 0;
                int read;
                while ((read = deflate.Read(buffer, 0, buffer.Length)) > 0)
                {
                    total += read;
                    // Decompression stops and returns null as soon as the running total passes
                    // MaxText, before the extra bytes are kept.
                    if (total > MaxText)
                        return null;
                    output.Write(buffer, 0, read);
                }
                return Encoding.UTF8.GetString(output.ToArray());
            }
        }

        /// <summary>
        /// A decoded code; string fields default to "" so fields missing from older codes read as
        /// empty rather than null.
        /// </summary>
        public class Build
        {
            public int TreeVersion;
            public readonly List<string> Nodes = new List<string>();
            public readonly Dictionary<string, string> Options = new Dictionary<string, string>(StringComparer.Ordinal);
            public string ModVersion = "";
            public string Name = "";
            public string Author = "";
            public string Path = "";
            public string Class = "";
            public readonly List<string> ClassNodes = new List<string>();
        }

        /// <summary>
        /// Differences between a build and the current game data; each list holds node ids.
        /// </summary>
        public class Fit
        {
            public bool PathGone;
            public bool ClassGone;

            /// <summary>
            /// True when any difference was found, which makes the build need attention before use.
            /// </summary>
            public bool Outdated
            {
                get
                {
                    return Removed.Count > 0 || Changed.Count > 0 || CutOff.Count > 0
                        || ClassRemoved.Count > 0 || ClassCutOff.Count > 0 || PathGone || ClassGone;
                }
            }

            public readonly List<string> Removed = new List<string>();
            public readonly List<string> Changed = new List<string>();
            public readonly List<string> CutOff = new List<string>();
            public readonly List<string> ClassRemoved = new List<string>();
            public readonly List<string> ClassCutOff = new List<string>();
        }

        /// <summary>
        /// Where a build's path or ascendancy stands relative to the local player; PathFit returns
        /// only None, Gone, Free, Yours or Other.
        /// </summary>
        public enum Seat
        {
            None,
            Yours,
            Free,
            Other,
            WrongPath,
            Closed,
            Gone
        }
    }
}
