/*
 * Creates forty passive-tree nodes through Tree.AddNode, then writes display data and, for most of
 * them, a list of selectable options onto each returned node. Thirty-nine of the nodes are
 * Travel-size Core nodes with Icon v2:attribute and Category Attributes. Each of those gets three
 * options, and each option carries one Mod worth 5 on a different attribute stat. The fortieth
 * node, n9390, is a bare Keystone on the Steel branch. Option ids are string literals that run in
 * one unbroken sequence, o2160 to o2276, in the order the nodes appear. Reordering or inserting
 * node blocks therefore leaves the ids out of source order unless they are edited by hand.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// Runs as one straight sequence with no loops or branches. For each node it calls
        /// Tree.AddNode and writes Extra, Icon and Category on the returned object. For all nodes
        /// but n9390 it also builds a fresh three-entry list and assigns it to Options. Every node
        /// gets its own List instance, so changing one node's options later cannot reach another
        /// node's list. No local here is read by any other node's block, so the blocks do not
        /// depend on each other's order.
        /// </summary>
        static void Nodes6()
        {
            // Each AddNode call passes an id string, a label, a size, a branch and a Vector2
            // position. n9325 sits at (387, -1249), about 1308 units from the origin (387² + 1249²
            // = 1709770). That is the same distance as n9327 at (888, 960), whose squares sum to
            // 1710144.
            var n9325 = Tree.AddNode("own9325", "Path", NodeSize.Travel, Branch.Core, new Vector2(387, -1249));
            n9325.Extra = null;
            // Icon is a plain string key. The thirty-nine option-bearing nodes all use
            // v2:attribute, while n9390 is the only node given a null Icon and a null Category.
            n9325.Icon = "v2:attribute";
            n9325.Category = "Attributes";
            // Every option list in this method is filled in the same fixed order: Dexterity, then
            // Strength, then Intelligence. Anything that reads an option by index relies on that
            // order holding for every node.
            var n9325opts = new List<NodeOption>();
            // The option Name and the Stat it carries are written separately. Dexterity pairs with
            // Stat.AttrFinesse, Strength with Stat.AttrMight and Intelligence with
            // Stat.AttrSpirit, each with value 5. Copy these pairings exactly when adding nodes,
            // since nothing here ties the label to the stat.
            n9325opts.Add(new NodeOption { Name = "Dexterity", Id = "o2160", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrFinesse, 5, false) } });
            n9325opts.Add(new NodeOption { Name = "Strength", Id = "o2161", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrMight, 5, false) } });
            n9325opts.Add(new NodeOption { Name = "Intelligence", Id = "o2162", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrSpirit, 5, false) } });
            // Options is assigned only after all three Add calls. Whatever the setter does with
            // the list, it therefore receives the complete set of three options rather than a
            // partly filled one.
            n9325.Options = n9325opts;
            // n9326 at (1211, -317) is about 1252 units from the origin (1466521 + 100489 =
            // 1567010). That matches n9328 at (-331, 1207), whose squares sum to 1566410. Its
            // options take o2163 to o2165, directly after n9325's o2160 to o2162.
            var n9326 = Tree.AddNode("own9326", "Path", NodeSize.Travel, Branch.Core, new Vector2(1211, -317));
            n9326.Extra = null;
            n9326.Icon = "v2:attribute";
            n9326.Category = "Attributes";
            var n9326opts = new List<NodeOption>();
            n9326opts.Add(new NodeOption { Name = "Dexterity", Id = "o2163", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrFinesse, 5, false) } });
            n9326opts.Add(new NodeOption { Name = "Strength", Id = "o2164", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrMight, 5, false) } });
            n9326opts.Add(new NodeOption { Name = "Intelligence", Id = "o2165", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrSpirit, 5, false) } });
            n9326.Options = n9326opts;
            // n9327 at (888, 960) is about 1308 units out, pairing in distance with n9325. Its
            // option ids continue the run at o2166 to o2168.
            var n9327 = Tree.AddNode("own9327", "Path", NodeSize.Travel, Branch.Core, new Vector2(888, 960));
            n9327.Extra = null;
            n9327.Icon = "v2:attribute";
            n9327.Category = "Attributes";
            var n9327opts = new List<NodeOption>();
            n9327opts.Add(new NodeOption { Name = "Dexterity", Id = "o2166", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrFinesse, 5, false) } });
            n9327opts.Add(new NodeOption { Name = "Strength", Id = "o2167", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrMight, 5, false) } });
            n9327opts.Add(new NodeOption { Name = "Intelligence", Id = "o2168", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrSpirit, 5, false) } });
            n9327.Options = n9327opts;
            // n9328 at (-331, 1207) is about 1252 units out, pairing in distance with n9326. Its
            // options take o2169 to o2171.
            var n9328 = Tree.AddNode("own9328", "Path", NodeSize.Travel, Branch.Core, new Vector2(-331, 1207));
            n9328.Extra = null;
            n9328.Icon = "v2:attribute";
            n9328.Category = "Attributes";
            var n9328opts = new List<NodeOption>();
            n9328opts.Add(new NodeOption { Name = "Dexterity", Id = "o2169", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrFinesse, 5, false) } });
            n9328opts.Add(new NodeOption { Name = "Strength", Id = "o2170", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrMight, 5, false) } });
            n9328opts.Add(new NodeOption { Name = "Intelligence", Id = "o2171", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrSpirit, 5, false) } });
            n9328.Options = n9328opts;
            // n9329 at (-1566, -481) is about 1638 units from the origin (2452356 + 231361 =
            // 2683717). It mirrors n9338 at (1566, -481) across the vertical axis. n9331, n9333,
            // n9336 and n9340 sit at nearly the same distance, between about 1638 and 1639.
            var n9329 = Tree.AddNode("own9329", "Path", NodeSize.Travel, Branch.Core, new Vector2(-1566, -481));
            n9329.Extra = null;
            n9329.Icon = "v2:attribute";
            n9329.Category = "Attributes";
            var n9329opts = new List<NodeOption>();
            n9329opts.Add(new NodeOption { Name = "Dexterity", Id = "o2172", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrFinesse, 5, false) } });
            n9329opts.Add(new NodeOption { Name = "Strength", Id = "o2173", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrMight, 5, false) } });
            n9329opts.Add(new NodeOption { Name = "Intelligence", Id = "o2174", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrSpirit, 5, false) } });
            n9329.Options = n9329opts;
            // n9330 at (-440, -1550) is about 1611 units from the origin (193600 + 2402500 =
            // 2596100) and mirrors n9337 at (440, -1550). n9332, n9334, n9335 and n9339 also lie
            // about 1611 units out.
            var n9330 = Tree.AddNode("own9330", "Path", NodeSize.Travel, Branch.Core, new Vector2(-440, -1550));
            n9330.Extra = null;
            n9330.Icon = "v2:attribute";
            n9330.Category = "Attributes";
            var n9330opts = new List<NodeOption>();
            n9330opts.Add(new NodeOption { Name = "Dexterity", Id = "o2175", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrFinesse, 5, false) } });
            n9330opts.Add(new NodeOption { Name = "Strength", Id = "o2176", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrMight, 5, false) } });
            n9330opts.Add(new NodeOption { Name = "Intelligence", Id = "o2177", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrSpirit, 5, false) } });
            n9330.Options = n9330opts;
            // n9331 at (1200, -1116) is about 1639 units out (1440000 + 1245456 = 2685456). It
            // mirrors n9336 at (-1200, -1116); its options take o2178 to o2180.
            var n9331 = Tree.AddNode("own9331", "Path", NodeSize.Travel, Branch.Core, new Vector2(1200, -1116));
            n9331.Extra = null;
            n9331.Icon = "v2:attribute";
            n9331.Category = "Attributes";
            var n9331opts = new List<NodeOption>();
            n9331opts.Add(new NodeOption { Name = "Dexterity", Id = "o2178", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrFinesse, 5, false) } });
            n9331opts.Add(new NodeOption { Name = "Strength", Id = "o2179", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrMight, 5, false) } });
            n9331opts.Add(new NodeOption { Name = "Intelligence", Id = "o2180", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrSpirit, 5, false) } });
            n9331.Options = n9331opts;
            // n9332 at (1562, 394) is about 1611 units out (2439844 + 155236 = 2595080). It
            // mirrors n9335 at (-1562, 394) across the vertical axis.
            var n9332 = Tree.AddNode("own9332", "Path", NodeSize.Travel, Branch.Core, new Vector2(1562, 394));
            n9332.Extra = null;
            n9332.Icon = "v2:attribute";
            n9332.Category = "Attributes";
            var n9332opts = new List<NodeOption>();
            n9332opts.Add(new NodeOption { Name = "Dexterity", Id = "o2181", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrFinesse, 5, false) } });
            n9332opts.Add(new NodeOption { Name = "Strength", Id = "o2182", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrMight, 5, false) } });
            n9332opts.Add(new NodeOption { Name = "Intelligence", Id = "o2183", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrSpirit, 5, false) } });
            n9332.Options = n9332opts;
            // n9333 at (366, 1597) is about 1638 units out (133956 + 2550409 = 2684365). It
            // mirrors n9340 at (-366, 1597); its options take o2184 to o2186.
            var n9333 = Tree.AddNode("own9333", "Path", NodeSize.Travel, Branch.Core, new Vector2(366, 1597));
            n9333.Extra = null;
            n9333.Icon = "v2:attribute";
            n9333.Category = "Attributes";
            var n9333opts = new List<NodeOption>();
            n9333opts.Add(new NodeOption { Name = "Dexterity", Id = "o2184", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrFinesse, 5, false) } });
            n9333opts.Add(new NodeOption { Name = "Strength", Id = "o2185", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrMight, 5, false) } });
            n9333opts.Add(new NodeOption { Name = "Intelligence", Id = "o2186", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrSpirit, 5, false) } });
            n9333.Options = n9333opts;
            // n9334 at (-1122, 1156) is about 1611 units out (1258884 + 1336336 = 2595220). It
            // mirrors n9339 at (1122, 1156).
            var n9334 = Tree.AddNode("own9334", "Path", NodeSize.Travel, Branch.Core, new Vector2(-1122, 1156));
            n9334.Extra = null;
            n9334.Icon = "v2:attribute";
            n9334.Category = "Attributes";
            var n9334opts = new List<NodeOption>();
            n9334opts.Add(new NodeOption { Name = "Dexterity", Id = "o2187", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrFinesse, 5, false) } });
            n9334opts.Add(new NodeOption { Name = "Strength", Id = "o2188", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrMight, 5, false) } });
            n9334opts.Add(new NodeOption { Name = "Intelligence", Id = "o2189", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrSpirit, 5, false) } });
            n9334.Options = n9334opts;
            // n9335 at (-1562, 394) is the mirror of n9332, so both sit about 1611 units from the
            // origin. Its options take o2190 to o2192.
            var n9335 = Tree.AddNode("own9335", "Path", NodeSize.Travel, Branch.Core, new Vector2(-1562, 394));
            n9335.Extra = null;
            n9335.Icon = "v2:attribute";
            n9335.Category = "Attributes";
            var n9335opts = new List<NodeOption>();
            n9335opts.Add(new NodeOption { Name = "Dexterity", Id = "o2190", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrFinesse, 5, false) } });
            n9335opts.Add(new NodeOption { Name = "Strength", Id = "o2191", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrMight, 5, false) } });
            n9335opts.Add(new NodeOption { Name = "Intelligence", Id = "o2192", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrSpirit, 5, false) } });
            n9335.Options = n9335opts;
            // n9336 at (-1200, -1116) mirrors n9331 across the vertical axis, about 1639 units
            // out. Its options take o2193 to o2195.
            var n9336 = Tree.AddNode("own9336", "Path", NodeSize.Travel, Branch.Core, new Vector2(-1200, -1116));
            n9336.Extra = null;
            n9336.Icon = "v2:attribute";
            n9336.Category = "Attributes";
            var n9336opts = new List<NodeOption>();
            n9336opts.Add(new NodeOption { Name = "Dexterity", Id = "o2193", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrFinesse, 5, false) } });
            n9336opts.Add(new NodeOption { Name = "Strength", Id = "o2194", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrMight, 5, false) } });
            n9336opts.Add(new NodeOption { Name = "Intelligence", Id = "o2195", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrSpirit, 5, false) } });
            n9336.Options = n9336opts;
            // n9337 at (440, -1550) mirrors n9330, about 1611 units out. Its options take o2196 to
            // o2198.
            var n9337 = Tree.AddNode("own9337", "Path", NodeSize.Travel, Branch.Core, new Vector2(440, -1550));
            n9337.Extra = null;
            n9337.Icon = "v2:attribute";
            n9337.Category = "Attributes";
            var n9337opts = new List<NodeOption>();
            n9337opts.Add(new NodeOption { Name = "Dexterity", Id = "o2196", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrFinesse, 5, false) } });
            n9337opts.Add(new NodeOption { Name = "Strength", Id = "o2197", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrMight, 5, false) } });
            n9337opts.Add(new NodeOption { Name = "Intelligence", Id = "o2198", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrSpirit, 5, false) } });
            n9337.Options = n9337opts;
            // n9338 at (1566, -481) mirrors n9329, about 1638 units out. Its option ids cross from
            // o2199 to o2201, so the id width grows within one node without any change in the code
            // pattern.
            var n9338 = Tree.AddNode("own9338", "Path", NodeSize.Travel, Branch.Core, new Vector2(1566, -481));
            n9338.Extra = null;
            n9338.Icon = "v2:attribute";
            n9338.Category = "Attributes";
            var n9338opts = new List<NodeOption>();
            n9338opts.Add(new NodeOption { Name = "Dexterity", Id = "o2199", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrFinesse, 5, false) } });
            n9338opts.Add(new NodeOption { Name = "Strength", Id = "o2200", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrMight, 5, false) } });
            n9338opts.Add(new NodeOption { Name = "Intelligence", Id = "o2201", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrSpirit, 5, false) } });
            n9338.Options = n9338opts;
            // n9339 at (1122, 1156) mirrors n9334, about 1611 units out. Its options take o2202 to
            // o2204.
            var n9339 = Tree.AddNode("own9339", "Path", NodeSize.Travel, Branch.Core, new Vector2(1122, 1156));
            n9339.Extra = null;
            n9339.Icon = "v2:attribute";
            n9339.Category = "Attributes";
            var n9339opts = new List<NodeOption>();
            n9339opts.Add(new NodeOption { Name = "Dexterity", Id = "o2202", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrFinesse, 5, false) } });
            n9339opts.Add(new NodeOption { Name = "Strength", Id = "o2203", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrMight, 5, false) } });
            n9339opts.Add(new NodeOption { Name = "Intelligence", Id = "o2204", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrSpirit, 5, false) } });
            n9339.Options = n9339opts;
            // n9340 at (-366, 1597) mirrors n9333, about 1638 units out. The next node number in
            // this method jumps from 9340 to 9353, but the option ids stay contiguous: o2205 to
            // o2207 here, then o2208 on n9353.
            var n9340 = Tree.AddNode("own9340", "Path", NodeSize.Travel, Branch.Core, new Vector2(-366, 1597));
            n9340.Extra = null;
            n9340.Icon = "v2:attribute";
            n9340.Category = "Attributes";
            var n9340opts = new List<NodeOption>();
            n9340opts.Add(new NodeOption { Name = "Dexterity", Id = "o2205", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrFinesse, 5, false) } });
            n9340opts.Add(new NodeOption { Name = "Strength", Id = "o2206", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrMight, 5, false) } });
            n9340opts.Add(new NodeOption { Name = "Intelligence", Id = "o2207", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrSpirit, 5, false) } });
            n9340.Options = n9340opts;
            // n9353 at (-1164, -876) is about 1457 units from the origin (1354896 + 767376 =
            // 2122272). It is one of four nodes at (±1164, ±876): n9353, n9356, n9359 and n9362.
            var n9353 = Tree.AddNode("own9353", "Path", NodeSize.Travel, Branch.Core, new Vector2(-1164, -876));
            n9353.Extra = null;
            n9353.Icon = "v2:attribute";
            n9353.Category = "Attributes";
            var n9353opts = new List<NodeOption>();
            n9353opts.Add(new NodeOption { Name = "Dexterity", Id = "o2208", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrFinesse, 5, false) } });
            n9353opts.Add(new NodeOption { Name = "Strength", Id = "o2209", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrMight, 5, false) } });
            n9353opts.Add(new NodeOption { Name = "Intelligence", Id = "o2210", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrSpirit, 5, false) } });
            n9353.Options = n9353opts;
            // n9354 at (177, -1446) gives 31329 + 2090916 = 2122245, about 1457 units, within a
            // unit of the n9353 group. It is one of four nodes at (±177, ±1446): n9354, n9357,
            // n9361 and n9364.
            var n9354 = Tree.AddNode("own9354", "Path", NodeSize.Travel, Branch.Core, new Vector2(177, -1446));
            n9354.Extra = null;
            n9354.Icon = "v2:attribute";
            n9354.Category = "Attributes";
            var n9354opts = new List<NodeOption>();
            n9354opts.Add(new NodeOption { Name = "Dexterity", Id = "o2211", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrFinesse, 5, false) } });
            n9354opts.Add(new NodeOption { Name = "Strength", Id = "o2212", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrMight, 5, false) } });
            n9354opts.Add(new NodeOption { Name = "Intelligence", Id = "o2213", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrSpirit, 5, false) } });
            n9354.Options = n9354opts;
            // n9355 at (1341, -570) gives 1798281 + 324900 = 2123181, again about 1457 units out.
            // It is one of four nodes at (±1341, ±570): n9355, n9358, n9360 and n9363. Together
            // the three groups place twelve nodes at almost the same radius.
            var n9355 = Tree.AddNode("own9355", "Path", NodeSize.Travel, Branch.Core, new Vector2(1341, -570));
            n9355.Extra = null;
            n9355.Icon = "v2:attribute";
            n9355.Category = "Attributes";
            var n9355opts = new List<NodeOption>();
            n9355opts.Add(new NodeOption { Name = "Dexterity", Id = "o2214", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrFinesse, 5, false) } });
            n9355opts.Add(new NodeOption { Name = "Strength", Id = "o2215", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrMight, 5, false) } });
            n9355opts.Add(new NodeOption { Name = "Intelligence", Id = "o2216", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrSpirit, 5, false) } });
            n9355.Options = n9355opts;
            // n9356 at (1164, 876) is the point-reflection of n9353 through the origin, about 1457
            // units out. Its options take o2217 to o2219.
            var n9356 = Tree.AddNode("own9356", "Path", NodeSize.Travel, Branch.Core, new Vector2(1164, 876));
            n9356.Extra = null;
            n9356.Icon = "v2:attribute";
            n9356.Category = "Attributes";
            var n9356opts = new List<NodeOption>();
            n9356opts.Add(new NodeOption { Name = "Dexterity", Id = "o2217", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrFinesse, 5, false) } });
            n9356opts.Add(new NodeOption { Name = "Strength", Id = "o2218", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrMight, 5, false) } });
            n9356opts.Add(new NodeOption { Name = "Intelligence", Id = "o2219", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrSpirit, 5, false) } });
            n9356.Options = n9356opts;
            // n9357 at (-177, 1446) is the point-reflection of n9354, about 1457 units out. Its
            // options take o2220 to o2222.
            var n9357 = Tree.AddNode("own9357", "Path", NodeSize.Travel, Branch.Core, new Vector2(-177, 1446));
            n9357.Extra = null;
            n9357.Icon = "v2:attribute";
            n9357.Category = "Attributes";
            var n9357opts = new List<NodeOption>();
            n9357opts.Add(new NodeOption { Name = "Dexterity", Id = "o2220", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrFinesse, 5, false) } });
            n9357opts.Add(new NodeOption { Name = "Strength", Id = "o2221", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrMight, 5, false) } });
            n9357opts.Add(new NodeOption { Name = "Intelligence", Id = "o2222", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrSpirit, 5, false) } });
            n9357.Options = n9357opts;
            // n9358 at (-1341, 570) is the point-reflection of n9355, about 1457 units out. Its
            // options take o2223 to o2225.
            var n9358 = Tree.AddNode("own9358", "Path", NodeSize.Travel, Branch.Core, new Vector2(-1341, 570));
            n9358.Extra = null;
            n9358.Icon = "v2:attribute";
            n9358.Category = "Attributes";
            var n9358opts = new List<NodeOption>();
            n9358opts.Add(new NodeOption { Name = "Dexterity", Id = "o2223", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrFinesse, 5, false) } });
            n9358opts.Add(new NodeOption { Name = "Strength", Id = "o2224", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrMight, 5, false) } });
            n9358opts.Add(new NodeOption { Name = "Intelligence", Id = "o2225", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrSpirit, 5, false) } });
            n9358.Options = n9358opts;
            // n9359 at (-1164, 876) mirrors n9356 across the vertical axis, about 1457 units out.
            // Its options take o2226 to o2228.
            var n9359 = Tree.AddNode("own9359", "Path", NodeSize.Travel, Branch.Core, new Vector2(-1164, 876));
            n9359.Extra = null;
            n9359.Icon = "v2:attribute";
            n9359.Category = "Attributes";
            var n9359opts = new List<NodeOption>();
            n9359opts.Add(new NodeOption { Name = "Dexterity", Id = "o2226", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrFinesse, 5, false) } });
            n9359opts.Add(new NodeOption { Name = "Strength", Id = "o2227", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrMight, 5, false) } });
            n9359opts.Add(new NodeOption { Name = "Intelligence", Id = "o2228", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrSpirit, 5, false) } });
            n9359.Options = n9359opts;
            // n9360 at (-1341, -570) mirrors n9355 across the vertical axis, about 1457 units out.
            // Its options take o2229 to o2231.
            var n9360 = Tree.AddNode("own9360", "Path", NodeSize.Travel, Branch.Core, new Vector2(-1341, -570));
            n9360.Extra = null;
            n9360.Icon = "v2:attribute";
            n9360.Category = "Attributes";
            var n9360opts = new List<NodeOption>();
            n9360opts.Add(new NodeOption { Name = "Dexterity", Id = "o2229", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrFinesse, 5, false) } });
            n9360opts.Add(new NodeOption { Name = "Strength", Id = "o2230", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrMight, 5, false) } });
            n9360opts.Add(new NodeOption { Name = "Intelligence", Id = "o2231", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrSpirit, 5, false) } });
            n9360.Options = n9360opts;
            // n9361 at (-177, -1446) mirrors n9354 across the vertical axis, about 1457 units out.
            // Its options take o2232 to o2234.
            var n9361 = Tree.AddNode("own9361", "Path", NodeSize.Travel, Branch.Core, new Vector2(-177, -1446));
            n9361.Extra = null;
            n9361.Icon = "v2:attribute";
            n9361.Category = "Attributes";
            var n9361opts = new List<NodeOption>();
            n9361opts.Add(new NodeOption { Name = "Dexterity", Id = "o2232", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrFinesse, 5, false) } });
            n9361opts.Add(new NodeOption { Name = "Strength", Id = "o2233", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrMight, 5, false) } });
            n9361opts.Add(new NodeOption { Name = "Intelligence", Id = "o2234", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrSpirit, 5, false) } });
            n9361.Options = n9361opts;
            // n9362 at (1164, -876) completes the (±1164, ±876) group with n9353, n9356 and n9359.
            // Its options take o2235 to o2237.
            var n9362 = Tree.AddNode("own9362", "Path", NodeSize.Travel, Branch.Core, new Vector2(1164, -876));
            n9362.Extra = null;
            n9362.Icon = "v2:attribute";
            n9362.Category = "Attributes";
            var n9362opts = new List<NodeOption>();
            n9362opts.Add(new NodeOption { Name = "Dexterity", Id = "o2235", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrFinesse, 5, false) } });
            n9362opts.Add(new NodeOption { Name = "Strength", Id = "o2236", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrMight, 5, false) } });
            n9362opts.Add(new NodeOption { Name = "Intelligence", Id = "o2237", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrSpirit, 5, false) } });
            n9362.Options = n9362opts;
            // n9363 at (1341, 570) completes the (±1341, ±570) group with n9355, n9358 and n9360.
            // Its options take o2238 to o2240.
            var n9363 = Tree.AddNode("own9363", "Path", NodeSize.Travel, Branch.Core, new Vector2(1341, 570));
            n9363.Extra = null;
            n9363.Icon = "v2:attribute";
            n9363.Category = "Attributes";
            var n9363opts = new List<NodeOption>();
            n9363opts.Add(new NodeOption { Name = "Dexterity", Id = "o2238", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrFinesse, 5, false) } });
            n9363opts.Add(new NodeOption { Name = "Strength", Id = "o2239", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrMight, 5, false) } });
            n9363opts.Add(new NodeOption { Name = "Intelligence", Id = "o2240", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrSpirit, 5, false) } });
            n9363.Options = n9363opts;
            // n9364 at (177, 1446) completes the (±177, ±1446) group. Its options take o2241 to
            // o2243, closing the twelve nodes that sit about 1457 units out.
            var n9364 = Tree.AddNode("own9364", "Path", NodeSize.Travel, Branch.Core, new Vector2(177, 1446));
            n9364.Extra = null;
            n9364.Icon = "v2:attribute";
            n9364.Category = "Attributes";
            var n9364opts = new List<NodeOption>();
            n9364opts.Add(new NodeOption { Name = "Dexterity", Id = "o2241", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrFinesse, 5, false) } });
            n9364opts.Add(new NodeOption { Name = "Strength", Id = "o2242", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrMight, 5, false) } });
            n9364opts.Add(new NodeOption { Name = "Intelligence", Id = "o2243", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrSpirit, 5, false) } });
            n9364.Options = n9364opts;
            // n9365 at (-1056, -1296) is about 1672 units from the origin (1115136 + 1679616 =
            // 2794752). That matches n9372 at (-1650, -267), whose squares sum to 2793789.
            var n9365 = Tree.AddNode("own9365", "Path", NodeSize.Travel, Branch.Core, new Vector2(-1056, -1296));
            n9365.Extra = null;
            n9365.Icon = "v2:attribute";
            n9365.Category = "Attributes";
            var n9365opts = new List<NodeOption>();
            n9365opts.Add(new NodeOption { Name = "Dexterity", Id = "o2244", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrFinesse, 5, false) } });
            n9365opts.Add(new NodeOption { Name = "Strength", Id = "o2245", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrMight, 5, false) } });
            n9365opts.Add(new NodeOption { Name = "Intelligence", Id = "o2246", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrSpirit, 5, false) } });
            n9365.Options = n9365opts;
            // n9366 at (560, -1550) is about 1648 units out (313600 + 2402500 = 2716100). It
            // mirrors n9373 at (-560, -1550). n9368, n9370, n9371 and n9375 also lie about 1648
            // units out.
            var n9366 = Tree.AddNode("own9366", "Path", NodeSize.Travel, Branch.Core, new Vector2(560, -1550));
            n9366.Extra = null;
            n9366.Icon = "v2:attribute";
            n9366.Category = "Attributes";
            var n9366opts = new List<NodeOption>();
            n9366opts.Add(new NodeOption { Name = "Dexterity", Id = "o2247", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrFinesse, 5, false) } });
            n9366opts.Add(new NodeOption { Name = "Strength", Id = "o2248", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrMight, 5, false) } });
            n9366opts.Add(new NodeOption { Name = "Intelligence", Id = "o2249", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrSpirit, 5, false) } });
            n9366.Options = n9366opts;
            // n9368 at (1062, 1260) is about 1648 units out (1127844 + 1587600 = 2715444). It
            // mirrors n9371 at (-1062, 1260). The node number skips 9367 here while the option ids
            // continue at o2250.
            var n9368 = Tree.AddNode("own9368", "Path", NodeSize.Travel, Branch.Core, new Vector2(1062, 1260));
            n9368.Extra = null;
            n9368.Icon = "v2:attribute";
            n9368.Category = "Attributes";
            var n9368opts = new List<NodeOption>();
            n9368opts.Add(new NodeOption { Name = "Dexterity", Id = "o2250", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrFinesse, 5, false) } });
            n9368opts.Add(new NodeOption { Name = "Strength", Id = "o2251", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrMight, 5, false) } });
            n9368opts.Add(new NodeOption { Name = "Intelligence", Id = "o2252", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrSpirit, 5, false) } });
            n9368.Options = n9368opts;
            // n9370 at (-1622, 290) is about 1648 units out (2630884 + 84100 = 2714984). It
            // mirrors n9375 at (1622, 290); its options take o2253 to o2255.
            var n9370 = Tree.AddNode("own9370", "Path", NodeSize.Travel, Branch.Core, new Vector2(-1622, 290));
            n9370.Extra = null;
            n9370.Icon = "v2:attribute";
            n9370.Category = "Attributes";
            var n9370opts = new List<NodeOption>();
            n9370opts.Add(new NodeOption { Name = "Dexterity", Id = "o2253", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrFinesse, 5, false) } });
            n9370opts.Add(new NodeOption { Name = "Strength", Id = "o2254", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrMight, 5, false) } });
            n9370opts.Add(new NodeOption { Name = "Intelligence", Id = "o2255", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrSpirit, 5, false) } });
            n9370.Options = n9370opts;
            // n9371 at (-1062, 1260) mirrors n9368 across the vertical axis, about 1648 units out.
            // Its options take o2256 to o2258.
            var n9371 = Tree.AddNode("own9371", "Path", NodeSize.Travel, Branch.Core, new Vector2(-1062, 1260));
            n9371.Extra = null;
            n9371.Icon = "v2:attribute";
            n9371.Category = "Attributes";
            var n9371opts = new List<NodeOption>();
            n9371opts.Add(new NodeOption { Name = "Dexterity", Id = "o2256", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrFinesse, 5, false) } });
            n9371opts.Add(new NodeOption { Name = "Strength", Id = "o2257", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrMight, 5, false) } });
            n9371opts.Add(new NodeOption { Name = "Intelligence", Id = "o2258", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrSpirit, 5, false) } });
            n9371.Options = n9371opts;
            // n9372 at (-1650, -267) is about 1672 units out, matching n9365 rather than any
            // mirrored partner in this method. Its options take o2259 to o2261.
            var n9372 = Tree.AddNode("own9372", "Path", NodeSize.Travel, Branch.Core, new Vector2(-1650, -267));
            n9372.Extra = null;
            n9372.Icon = "v2:attribute";
            n9372.Category = "Attributes";
            var n9372opts = new List<NodeOption>();
            n9372opts.Add(new NodeOption { Name = "Dexterity", Id = "o2259", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrFinesse, 5, false) } });
            n9372opts.Add(new NodeOption { Name = "Strength", Id = "o2260", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrMight, 5, false) } });
            n9372opts.Add(new NodeOption { Name = "Intelligence", Id = "o2261", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrSpirit, 5, false) } });
            n9372.Options = n9372opts;
            // n9373 at (-560, -1550) mirrors n9366, about 1648 units out. Its options take o2262
            // to o2264.
            var n9373 = Tree.AddNode("own9373", "Path", NodeSize.Travel, Branch.Core, new Vector2(-560, -1550));
            n9373.Extra = null;
            n9373.Icon = "v2:attribute";
            n9373.Category = "Attributes";
            var n9373opts = new List<NodeOption>();
            n9373opts.Add(new NodeOption { Name = "Dexterity", Id = "o2262", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrFinesse, 5, false) } });
            n9373opts.Add(new NodeOption { Name = "Strength", Id = "o2263", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrMight, 5, false) } });
            n9373opts.Add(new NodeOption { Name = "Intelligence", Id = "o2264", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrSpirit, 5, false) } });
            n9373.Options = n9373opts;
            // n9375 at (1622, 290) mirrors n9370, about 1648 units out. Its options take o2265 to
            // o2267, the last before the node number jumps to 9389.
            var n9375 = Tree.AddNode("own9375", "Path", NodeSize.Travel, Branch.Core, new Vector2(1622, 290));
            n9375.Extra = null;
            n9375.Icon = "v2:attribute";
            n9375.Category = "Attributes";
            var n9375opts = new List<NodeOption>();
            n9375opts.Add(new NodeOption { Name = "Dexterity", Id = "o2265", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrFinesse, 5, false) } });
            n9375opts.Add(new NodeOption { Name = "Strength", Id = "o2266", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrMight, 5, false) } });
            n9375opts.Add(new NodeOption { Name = "Intelligence", Id = "o2267", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrSpirit, 5, false) } });
            n9375.Options = n9375opts;
            // n9389 is the first node here whose label argument is its own id string, "own9389",
            // instead of "Path". Everything else matches the Travel attribute pattern. At (-770,
            // -1450) it is about 1642 units out (592900 + 2102500 = 2695400).
            var n9389 = Tree.AddNode("own9389", "own9389", NodeSize.Travel, Branch.Core, new Vector2(-770, -1450));
            n9389.Extra = null;
            n9389.Icon = "v2:attribute";
            n9389.Category = "Attributes";
            // TopicTerms is set only on n9389 in this method, with two strings: the English word
            // Attributes and the same word in Russian. Every other node leaves TopicTerms
            // unwritten here.
            n9389.TopicTerms = new List<string>() { "Attributes", "Атрибуты" };
            var n9389opts = new List<NodeOption>();
            n9389opts.Add(new NodeOption { Name = "Dexterity", Id = "o2268", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrFinesse, 5, false) } });
            n9389opts.Add(new NodeOption { Name = "Strength", Id = "o2269", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrMight, 5, false) } });
            n9389opts.Add(new NodeOption { Name = "Intelligence", Id = "o2270", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrSpirit, 5, false) } });
            n9389.Options = n9389opts;
            // n9390 is the only Keystone and the only Steel-branch node in this method. It also
            // passes its id as its label, sets Icon and Category to null, and gets no Options.
            // Because it consumes no option ids, the sequence goes straight from n9389's o2270 to
            // o2271 on n9417. At (-1640, 50) it is about 1641 units out (2689600 + 2500 =
            // 2692100).
            var n9390 = Tree.AddNode("own9390", "own9390", NodeSize.Keystone, Branch.Steel, new Vector2(-1640, 50));
            n9390.Extra = null;
            n9390.Icon = null;
            n9390.Category = null;
            // n9417 at (-1878, -1085) is about 2169 units from the origin (3526884 + 1177225 =
            // 4704109). It shares that distance with n9418, and the two are the farthest-out nodes
            // created by this method.
            var n9417 = Tree.AddNode("own9417", "Path", NodeSize.Travel, Branch.Core, new Vector2(-1878, -1085));
            n9417.Extra = null;
            n9417.Icon = "v2:attribute";
            n9417.Category = "Attributes";
            var n9417opts = new List<NodeOption>();
            n9417opts.Add(new NodeOption { Name = "Dexterity", Id = "o2271", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrFinesse, 5, false) } });
            n9417opts.Add(new NodeOption { Name = "Strength", Id = "o2272", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrMight, 5, false) } });
            n9417opts.Add(new NodeOption { Name = "Intelligence", Id = "o2273", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrSpirit, 5, false) } });
            n9417.Options = n9417opts;
            // n9418 at (1, -2169) is 2169 units out, essentially straight along the negative y
            // direction. Its options take o2274 to o2276, which ends the run of option ids used in
            // this method.
            var n9418 = Tree.AddNode("own9418", "Path", NodeSize.Travel, Branch.Core, new Vector2(1, -2169));
            n9418.Extra = null;
            n9418.Icon = "v2:attribute";
            n9418.Category = "Attributes";
            var n9418opts = new List<NodeOption>();
            n9418opts.Add(new NodeOption { Name = "Dexterity", Id = "o2274", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrFinesse, 5, false) } });
            n9418opts.Add(new NodeOption { Name = "Strength", Id = "o2275", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrMight, 5, false) } });
            n9418opts.Add(new NodeOption { Name = "Intelligence", Id = "o2276", Icon = null, Broken = false, Extra = null, Mods = new List<Mod>() { new Mod(Stat.AttrSpirit, 5, false) } });
            n9418.Options = n9418opts;
        }
    }
}
