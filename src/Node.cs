/*
 * Holds one passive tree node: its ids and text, size, branch, mods, position and linked node ids,
 * plus mastery options when it has any. Read-only properties sort the node by Size and option
 * count, and build its title and text using NameKey when it is set and Id otherwise.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public class Node
    {
        public string Id;
        public string Name;
        public string Extra;      // flavour line shown under mods
        public string Icon;       // icon asset name
        public List<string> MasteryUnlocks;
        public string MasteryId;
        public int Sig;
        public NodeSize Size;
        public Branch Branch;
        public List<Mod> Mods = new List<Mod>();
        public Vector2 Pos;
        public List<string> Links = new List<string>();

        // Set on masteries.
        public List<NodeOption> Options;
        public bool MasteryNotable;
        /// <summary>
        /// Small and Keystone nodes never count, even with options; the other four listed sizes
        /// count only when they have at least one option.
        /// </summary>
        public bool IsMastery => Size == NodeSize.Mastery || Size == NodeSize.Travel ||
                                 Size == NodeSize.Cross    || Size == NodeSize.Notable
                                 ? (Options != null && Options.Count > 0) : false;
        /// <summary>
        /// A Notable qualifies through the MasteryNotable flag or by having options; no other size
        /// ever does.
        /// </summary>
        public bool IsMasteryNotable => Size == NodeSize.Notable && (MasteryNotable || (Options != null && Options.Count > 0));
        public bool IsDiamond => Size == NodeSize.Mastery || Size == NodeSize.Cross;
        public bool IsSmall => Size == NodeSize.Small || Size == NodeSize.Travel;

        public int DefaultChoice = 0;   // the pre-picked option

        /// <summary>
        /// Keystones get their title from the key and Name alone; every other size also passes its
        /// mods to NodeNames.Title.
        /// </summary>
        public string Title => Size == NodeSize.Keystone ? L.Id(NameKey ?? Id, Name) : NodeNames.Title(Name, Mods, NameKey ?? Id);
        public string Told  => L.Id((NameKey ?? Id) == null ? null : (NameKey ?? Id) + ".extra", Extra);

        // A node with neither a mod nor an option.
        public bool Empty => (Mods == null || Mods.Count == 0) && (Options == null || Options.Count == 0);

        /// <summary>
        /// Unlike Told, this keys the extra line off Id rather than NameKey, so a NameKey set here
        /// does not change the extra text.
        /// </summary>
        public string Description => string.IsNullOrEmpty(Extra) ? StatText.DescribeAll(Mods) : StatText.DescribeAll(Mods) + "\n" + L.Id(Id == null ? null : Id + ".extra", Extra);
        public string DisplayCategory => NodeMetadata.Category(this);
        public List<string> Tags = new List<string>();
        public List<string> Topics => NodeMetadata.Terms(this, false);
        public List<string> TopicTerms = new List<string>();

        public bool Broken = false;
        public string Category;

        // The text table key for this node's name; Id is used when it is not set.
        public string NameKey;
    }
}
