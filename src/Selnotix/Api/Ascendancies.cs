/*
 * Builds display snapshots of every non-legacy subclass that has a class tree, and serialises them
 * to JSON. Info fills the fixed fields once: key, names, path, access, points and node list. It
 * also wires lambdas, so Open, Locked, Active, SpentPoints and Portrait read live game state each
 * time they are accessed. All and Get apply the same filter: not Legacy and ClassTrees.Of not
 * null. So Get returns null for anything All would leave out. ToJson writes the fixed fields of
 * All by hand with the escaping helpers in Trees.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PassiveTree;
using PassiveTree.UI;
using UnityEngine;

namespace Selnotix.Api
{
    /// <summary>Вершина класса, готовая для витрины: своя картина, ветка, подача.</summary>
    public sealed class AscendancyInfo
    {
        public string Key { get; internal set; }
        public string Name { get; internal set; }
        public string Subtitle { get; internal set; }
        public string Path { get; internal set; }
        public string PathTitle { get; internal set; }  // имя ветки
        public string Access { get; internal set; }       // all или link
        /// <summary>
        /// These properties call the delegates set in Ascendancies.Info on every read, so they
        /// follow the player after the object is made; Locked turns a null result into "".
        /// </summary>
        public bool Open => open();
        public string Locked => locked() ?? "";
        public bool Active => active();
        public int Points { get; internal set; }
        public int SpentPoints => spent();
        public UnityEngine.Sprite Portrait => portrait();
        public IReadOnlyList<TreeNode> Nodes { get; internal set; }
        internal Func<bool> open, active;
        internal Func<string> locked;
        internal Func<int> spent;
        internal Func<UnityEngine.Sprite> portrait;
    }

    public static class Ascendancies
    {
        /// <summary>
        /// A new list of new AscendancyInfo objects is built on each access.
        /// </summary>
        public static IReadOnlyList<AscendancyInfo> All => PassiveTree.Subclasses.All
            .Where(d => !d.Legacy && ClassTrees.Of(d.Key) != null).Select(Info).ToList();

        public static AscendancyInfo Get(string key)
        {
            var d = PassiveTree.Subclasses.Find(key);
            return d == null || d.Legacy || ClassTrees.Of(key) == null ? null : Info(d);
        }

        /// <summary>
        /// Goes through Get, so an active subclass that is legacy or has no class tree yields null.
        /// </summary>
        public static AscendancyInfo Active { get { var a = PassiveTree.Subclasses.Active; return a == null ? null : Get(a.Key); } }

        static AscendancyInfo Info(PassiveTree.Subclasses.Def d)
        {
            var t = ClassTrees.Of(d.Key);
            var path = PassiveTree.Subclasses.PathOf(d);
            var nodes = new List<TreeNode>();
            foreach (var c in t.Nodes)
            {
                // Copied into a local so each node's taken lambda captures that node's own local
                // index.
                var loc = c.Local;
                // Taken is true only while a local player exists and ClassTrees.Choices for that
                // player contains this index; links come from the class tree's neighbours, not
                // from the node's own Links.
                nodes.Add(Trees.Info(c.Node, () =>
                    Player.m_localPlayer != null && ClassTrees.Choices(Player.m_localPlayer, t).Contains(loc),
                    t.Neighbours(c).Select(o => o.Node.Id), c.Start));
            }
            return new AscendancyInfo
            {
                Key = d.Key, Name = d.Shown, Subtitle = d.Said, Path = path ?? "",
                PathTitle = TreePaths.Find(path)?.Shown ?? "",
                Access = PassiveTree.Subclasses.Public(d) ? "all" : "link", Points = t.Points,
                Nodes = nodes,
                open = () => PassiveTree.Subclasses.Usable(d),
                locked = () => PassiveTree.Subclasses.Usable(d) ? "" : PassiveTree.Subclasses.Locked(d),
                active = () => PassiveTree.Subclasses.Active?.Key == d.Key,
                spent = () => Player.m_localPlayer == null ? 0 : ClassTrees.Spent(t, ClassTrees.Choices(Player.m_localPlayer, t)),
                portrait = () => UiKit.ClassArtOf(d.Key, t.Art)
            };
        }

        /// <summary>
        /// The live properties (Open, Locked, Active, SpentPoints, Portrait) are not written, only
        /// the fixed fields and nodes.
        /// </summary>
        public static string ToJson()
        {
            var sb = new System.Text.StringBuilder("[");
            bool first = true;
            foreach (var a in All)
            {
                // The first flag puts a comma before every object except the first, giving valid
                // separators for zero, one or many entries.
                if (!first) sb.Append(',');
                first = false;
                sb.Append("{\"key\":"); Trees.Str(sb, a.Key);
                sb.Append(",\"name\":"); Trees.Str(sb, a.Name);
                sb.Append(",\"subtitle\":"); Trees.Str(sb, a.Subtitle);
                sb.Append(",\"path\":"); Trees.Str(sb, a.Path);
                sb.Append(",\"pathTitle\":"); Trees.Str(sb, a.PathTitle);
                sb.Append(",\"access\":"); Trees.Str(sb, a.Access);
                sb.Append(",\"points\":").Append(a.Points);
                sb.Append(",\"nodes\":"); Trees.Json(sb, a.Nodes);
                sb.Append('}');
            }
            return sb.Append(']').ToString();
        }
    }
}
