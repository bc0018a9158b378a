using System;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree
{
    /// <summary>
    /// Statistics for the ascendancy classes: choices, changes, resets and node purchases,
    /// counted under each class's statistics id.
    /// </summary>
    public static class AscStats
    {
        private const string TakenKey = "pt.an.asc";

        /// <summary>The class keys with their statistics ids.</summary>
        public static readonly (string Key, string Id)[] Table = new[]
        {
            ("jotun_heir",            "jotun"),
            ("asc-link-warden",       "warden"),
            ("asc-marksman-draft",    "marksman"),
            ("asc-venom-keeper",      "venom"),
            ("asc-gladiator-concept", "spear"),
            ("asc-elementalist",      "weaver"),
            ("asc-berserker",         "berserker"),
            ("asc-mead-reaver",       "mead"),
            ("asc-forge-master",      "forge"),
            ("asc-phantom",           "phantom"),
            ("asc-storm-lord",        "storm"),
            ("asc-ballista-master",   "siege"),
        };

        /// <summary>Whether statistics are collected and the local player has chosen this class.</summary>
        public static bool Is(string classKey)
        {
            return Link.Collecting && ClassTrees.Chosen(Player.m_localPlayer) == classKey;
        }

        public static string IdOf(string classKey)
        {
            if (classKey == null) return null;
            // Unknown keys return null, so no counter is written for classes missing from the
            // table.
            foreach (var e in Table) if (e.Key == classKey) return e.Id;
            return null;
        }

        public static void Taken(Player p, string prev, string key)
        {
            // Re-choosing the same class counts nothing.
            if (!Link.Collecting || p == null || key == null || key == prev) return;
            string id = IdOf(key);
            // A first choice and a change are counted under different names; a change also counts
            // the old class as left.
            if (id != null) Link.Count("asc." + id + (prev == null ? ".class.chosen" : ".class.changed"));
            if (prev != null)
            {
                string old = IdOf(prev);
                if (old != null) Link.Count("asc." + old + ".class.left");
            }
            // Stores the class key with the level it was taken at.
            var progress = Progress.Current;
            if (progress != null)
                p.m_customData[TakenKey] = key + "|" + progress.Level.ToString(CultureInfo.InvariantCulture);
        }

        public static void Forgotten(string key)
        {
            if (!Link.Collecting || key == null) return;
            string id = IdOf(key);
            if (id != null) Link.Count("asc." + id + ".class.reset");
        }

        public static void Node(string key, bool taken, int n)
        {
            if (!Link.Collecting || key == null || n <= 0) return;
            string id = IdOf(key);
            if (id != null) Link.Count("asc." + id + (taken ? ".node.take" : ".node.refund"), n);
        }

        /// <summary>The level the given class was taken at, if it is the last class stored for this player; otherwise -1.</summary>
        public static int TakenLevel(Player p, string key)
        {
            if (p?.m_customData == null || key == null) return -1;
            if (!p.m_customData.TryGetValue(TakenKey, out string v)) return -1;
            int bar = v.LastIndexOf('|');
            // The last bar is used, so keys containing a bar still match; a stored value for
            // another class gives -1.
            if (bar <= 0 || v.Substring(0, bar) != key) return -1;
            return int.TryParse(v.Substring(bar + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : -1;
        }
    }
}
