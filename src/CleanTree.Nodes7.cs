/*
 * Registers a fixed batch of passive-tree nodes through Tree.AddNode, first twenty-eight Core
 * travel nodes and then twelve notables. Each travel node has no stats of its own; it carries
 * three options, each adding 5 to one attribute. Each notable gets a fixed stat bundle, either as
 * (Stat, float) tuples or as Mod objects when a stat needs an Overs subject or a Form. Every node
 * is created with an id, display name, size, branch, 2D position and initial stats. The Node that
 * AddNode returns then gets its icon key, category, and either Options or TopicTerms.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// Runs straight through with no branching or loops. Each node is passed to Tree.AddNode,
        /// and the returned Node's properties are set before the next node is created. The method
        /// reads nothing and returns nothing, so its only effect is what AddNode and those property
        /// setters do.
        /// </summary>
        private static void Nodes7()
        {
            // Sets the pattern the next twenty-seven travel nodes repeat: NodeSize.Travel on
            // Branch.Core, with an empty initial stat array so the only Mods attached sit inside
            // Options. Its position (1879, -1084) is about 2169 from the origin, since 1879² +
            // 1084² ≈ 4,705,700 and its square root is about 2169. own9420 to own9422 share that
            // radius.
            Node path9419 = Tree.AddNode("own9419", "Path", NodeSize.Travel, Branch.Core, new Vector2(1879, -1084), System.Array.Empty<(Stat, float)>());
            // Every travel node in this method uses this same "v2:attribute" icon key and the
            // "Attributes" category, so a change here would have to be repeated on all
            // twenty-eight to keep them alike.
            path9419.Extra = null; path9419.Icon = "v2:attribute";
            path9419.Category = "Attributes";
            // Each option holds a single +5 Mod, and each display name is paired with one stat:
            // Dexterity with AttrFinesse, Strength with AttrMight and Intelligence with
            // AttrSpirit. A rename must keep each Name beside its Stat. Option Ids run in sequence
            // across the method: this node takes o2277 to o2279, and each later travel node takes
            // the next three (28 nodes × 3 = 84 ids, and 2277 + 83 = 2360).
            path9419.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "o2277", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5, false) } },
                new NodeOption { Name = "Strength", Id = "o2278", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5, false) } },
                new NodeOption { Name = "Intelligence", Id = "o2279", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5, false) } },
            };

            // Mirror of own9419 across the x axis to within one unit ((1878, 1085) against (1879,
            // -1084)), still about 2169 from the origin. Its options take o2280 to o2282.
            Node path9420 = Tree.AddNode("own9420", "Path", NodeSize.Travel, Branch.Core, new Vector2(1878, 1085), System.Array.Empty<(Stat, float)>());
            path9420.Extra = null; path9420.Icon = "v2:attribute";
            path9420.Category = "Attributes";
            path9420.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "o2280", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5, false) } },
                new NodeOption { Name = "Strength", Id = "o2281", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5, false) } },
                new NodeOption { Name = "Intelligence", Id = "o2282", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5, false) } },
            };

            // Lies on the y axis at (-1, 2169), at the same distance from the origin as the two
            // nodes before it.
            Node path9421 = Tree.AddNode("own9421", "Path", NodeSize.Travel, Branch.Core, new Vector2(-1, 2169), System.Array.Empty<(Stat, float)>());
            path9421.Extra = null; path9421.Icon = "v2:attribute";
            path9421.Category = "Attributes";
            path9421.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "o2283", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5, false) } },
                new NodeOption { Name = "Strength", Id = "o2284", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5, false) } },
                new NodeOption { Name = "Intelligence", Id = "o2285", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5, false) } },
            };

            // Point reflection of own9419, with both coordinates negated so (1879, -1084) becomes
            // (-1879, 1084), keeping the 2169 radius.
            Node path9422 = Tree.AddNode("own9422", "Path", NodeSize.Travel, Branch.Core, new Vector2(-1879, 1084), System.Array.Empty<(Stat, float)>());
            path9422.Extra = null; path9422.Icon = "v2:attribute";
            path9422.Category = "Attributes";
            path9422.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "o2286", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5, false) } },
                new NodeOption { Name = "Strength", Id = "o2287", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5, false) } },
                new NodeOption { Name = "Intelligence", Id = "o2288", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5, false) } },
            };

            // Starts a second group, own9423 to own9434, placed about 2468 from the origin: 1872²
            // + 1608² = 6,090,048, whose root is about 2467.8. The twelve positions are the four
            // sign combinations of (1872, 1608), (457, 2425) and (2329, 817).
            Node path9423 = Tree.AddNode("own9423", "Path", NodeSize.Travel, Branch.Core, new Vector2(-1872, -1608), System.Array.Empty<(Stat, float)>());
            path9423.Extra = null; path9423.Icon = "v2:attribute";
            path9423.Category = "Attributes";
            path9423.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "o2289", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5, false) } },
                new NodeOption { Name = "Strength", Id = "o2290", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5, false) } },
                new NodeOption { Name = "Intelligence", Id = "o2291", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5, false) } },
            };

            // (457, -2425) gives 208,849 + 5,880,625 = 6,089,474, root about 2467.7, matching
            // own9423's radius to within a unit.
            Node path9424 = Tree.AddNode("own9424", "Path", NodeSize.Travel, Branch.Core, new Vector2(457, -2425), System.Array.Empty<(Stat, float)>());
            path9424.Extra = null; path9424.Icon = "v2:attribute";
            path9424.Category = "Attributes";
            path9424.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "o2292", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5, false) } },
                new NodeOption { Name = "Strength", Id = "o2293", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5, false) } },
                new NodeOption { Name = "Intelligence", Id = "o2294", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5, false) } },
            };

            // (2329, -817) is the third base pair of the 2468 group, at 5,424,241 + 667,489 =
            // 6,091,730, root about 2468.1. The rest of the group reuses these pairs with other
            // signs.
            Node path9425 = Tree.AddNode("own9425", "Path", NodeSize.Travel, Branch.Core, new Vector2(2329, -817), System.Array.Empty<(Stat, float)>());
            path9425.Extra = null; path9425.Icon = "v2:attribute";
            path9425.Category = "Attributes";
            path9425.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "o2295", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5, false) } },
                new NodeOption { Name = "Strength", Id = "o2296", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5, false) } },
                new NodeOption { Name = "Intelligence", Id = "o2297", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5, false) } },
            };

            // Both signs of own9423 flipped. Moving either node of a reflected pair without the
            // other breaks the symmetry these coordinates keep.
            Node path9426 = Tree.AddNode("own9426", "Path", NodeSize.Travel, Branch.Core, new Vector2(1872, 1608), System.Array.Empty<(Stat, float)>());
            path9426.Extra = null; path9426.Icon = "v2:attribute";
            path9426.Category = "Attributes";
            path9426.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "o2298", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5, false) } },
                new NodeOption { Name = "Strength", Id = "o2299", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5, false) } },
                new NodeOption { Name = "Intelligence", Id = "o2300", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5, false) } },
            };

            // Negated copy of own9424.
            Node path9427 = Tree.AddNode("own9427", "Path", NodeSize.Travel, Branch.Core, new Vector2(-457, 2425), System.Array.Empty<(Stat, float)>());
            path9427.Extra = null; path9427.Icon = "v2:attribute";
            path9427.Category = "Attributes";
            path9427.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "o2301", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5, false) } },
                new NodeOption { Name = "Strength", Id = "o2302", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5, false) } },
                new NodeOption { Name = "Intelligence", Id = "o2303", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5, false) } },
            };

            // Negated copy of own9425, so (2329, -817) becomes (-2329, 817).
            Node path9428 = Tree.AddNode("own9428", "Path", NodeSize.Travel, Branch.Core, new Vector2(-2329, 817), System.Array.Empty<(Stat, float)>());
            path9428.Extra = null; path9428.Icon = "v2:attribute";
            path9428.Category = "Attributes";
            path9428.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "o2304", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5, false) } },
                new NodeOption { Name = "Strength", Id = "o2305", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5, false) } },
                new NodeOption { Name = "Intelligence", Id = "o2306", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5, false) } },
            };

            // Only the y sign differs from own9428, so the two form a pair mirrored across the x
            // axis.
            Node path9429 = Tree.AddNode("own9429", "Path", NodeSize.Travel, Branch.Core, new Vector2(-2329, -817), System.Array.Empty<(Stat, float)>());
            path9429.Extra = null; path9429.Icon = "v2:attribute";
            path9429.Category = "Attributes";
            path9429.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "o2307", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5, false) } },
                new NodeOption { Name = "Strength", Id = "o2308", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5, false) } },
                new NodeOption { Name = "Intelligence", Id = "o2309", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5, false) } },
            };

            // Mirror of own9424 across the y axis: x changes sign and y stays -2425.
            Node path9430 = Tree.AddNode("own9430", "Path", NodeSize.Travel, Branch.Core, new Vector2(-457, -2425), System.Array.Empty<(Stat, float)>());
            path9430.Extra = null; path9430.Icon = "v2:attribute";
            path9430.Category = "Attributes";
            path9430.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "o2310", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5, false) } },
                new NodeOption { Name = "Strength", Id = "o2311", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5, false) } },
                new NodeOption { Name = "Intelligence", Id = "o2312", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5, false) } },
            };

            // Mirror of own9423 across the y axis, the last use of the (1872, 1608) pair.
            Node path9431 = Tree.AddNode("own9431", "Path", NodeSize.Travel, Branch.Core, new Vector2(1872, -1608), System.Array.Empty<(Stat, float)>());
            path9431.Extra = null; path9431.Icon = "v2:attribute";
            path9431.Category = "Attributes";
            path9431.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "o2313", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5, false) } },
                new NodeOption { Name = "Strength", Id = "o2314", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5, false) } },
                new NodeOption { Name = "Intelligence", Id = "o2315", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5, false) } },
            };

            // Negated copy of own9429, putting (2329, 817) where both coordinates are positive.
            Node path9432 = Tree.AddNode("own9432", "Path", NodeSize.Travel, Branch.Core, new Vector2(2329, 817), System.Array.Empty<(Stat, float)>());
            path9432.Extra = null; path9432.Icon = "v2:attribute";
            path9432.Category = "Attributes";
            path9432.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "o2316", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5, false) } },
                new NodeOption { Name = "Strength", Id = "o2317", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5, false) } },
                new NodeOption { Name = "Intelligence", Id = "o2318", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5, false) } },
            };

            // Negated copy of own9430.
            Node path9433 = Tree.AddNode("own9433", "Path", NodeSize.Travel, Branch.Core, new Vector2(457, 2425), System.Array.Empty<(Stat, float)>());
            path9433.Extra = null; path9433.Icon = "v2:attribute";
            path9433.Category = "Attributes";
            path9433.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "o2319", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5, false) } },
                new NodeOption { Name = "Strength", Id = "o2320", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5, false) } },
                new NodeOption { Name = "Intelligence", Id = "o2321", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5, false) } },
            };

            // Last node of the 2468 group. With it, each of the three base pairs has been used
            // once in every sign combination.
            Node path9434 = Tree.AddNode("own9434", "Path", NodeSize.Travel, Branch.Core, new Vector2(-1872, 1608), System.Array.Empty<(Stat, float)>());
            path9434.Extra = null; path9434.Icon = "v2:attribute";
            path9434.Category = "Attributes";
            path9434.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "o2322", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5, false) } },
                new NodeOption { Name = "Strength", Id = "o2323", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5, false) } },
                new NodeOption { Name = "Intelligence", Id = "o2324", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5, false) } },
            };

            // Starts a third group, own9435 to own9446, whose points alternate between two close
            // radii in id order. (-1600, -1960) gives 2,560,000 + 3,841,600 = 6,401,600, root
            // about 2530.
            Node path9435 = Tree.AddNode("own9435", "Path", NodeSize.Travel, Branch.Core, new Vector2(-1600, -1960), System.Array.Empty<(Stat, float)>());
            path9435.Extra = null; path9435.Icon = "v2:attribute";
            path9435.Category = "Attributes";
            path9435.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "o2325", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5, false) } },
                new NodeOption { Name = "Strength", Id = "o2326", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5, false) } },
                new NodeOption { Name = "Intelligence", Id = "o2327", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5, false) } },
            };

            // (886, -2354) gives 784,996 + 5,541,316 = 6,326,312, root about 2515.2. It shares
            // that radius with own9438, own9440, own9442, own9444 and own9446.
            Node path9436 = Tree.AddNode("own9436", "Path", NodeSize.Travel, Branch.Core, new Vector2(886, -2354), System.Array.Empty<(Stat, float)>());
            path9436.Extra = null; path9436.Icon = "v2:attribute";
            path9436.Category = "Attributes";
            path9436.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "o2328", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5, false) } },
                new NodeOption { Name = "Strength", Id = "o2329", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5, false) } },
                new NodeOption { Name = "Intelligence", Id = "o2330", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5, false) } },
            };

            // About 2530 from the origin (2497² + 406² = 6,399,845), like own9435.
            Node path9437 = Tree.AddNode("own9437", "Path", NodeSize.Travel, Branch.Core, new Vector2(2497, -406), System.Array.Empty<(Stat, float)>());
            path9437.Extra = null; path9437.Icon = "v2:attribute";
            path9437.Category = "Attributes";
            path9437.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "o2331", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5, false) } },
                new NodeOption { Name = "Strength", Id = "o2332", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5, false) } },
                new NodeOption { Name = "Intelligence", Id = "o2333", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5, false) } },
            };

            // (1596, 1944) gives 2,547,216 + 3,779,136 = 6,326,352, the same 2515 radius as
            // own9436.
            Node path9438 = Tree.AddNode("own9438", "Path", NodeSize.Travel, Branch.Core, new Vector2(1596, 1944), System.Array.Empty<(Stat, float)>());
            path9438.Extra = null; path9438.Icon = "v2:attribute";
            path9438.Category = "Attributes";
            path9438.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "o2334", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5, false) } },
                new NodeOption { Name = "Strength", Id = "o2335", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5, false) } },
                new NodeOption { Name = "Intelligence", Id = "o2336", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5, false) } },
            };

            // About 2530 from the origin. own9445 at (897, 2365) mirrors it across the y axis to
            // within one unit.
            Node path9439 = Tree.AddNode("own9439", "Path", NodeSize.Travel, Branch.Core, new Vector2(-897, 2366), System.Array.Empty<(Stat, float)>());
            path9439.Extra = null; path9439.Icon = "v2:attribute";
            path9439.Category = "Attributes";
            path9439.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "o2337", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5, false) } },
                new NodeOption { Name = "Strength", Id = "o2338", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5, false) } },
                new NodeOption { Name = "Intelligence", Id = "o2339", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5, false) } },
            };

            // At (-2482, 410), about 2515.6 from the origin. own9444 is its mirror across the y
            // axis.
            Node path9440 = Tree.AddNode("own9440", "Path", NodeSize.Travel, Branch.Core, new Vector2(-2482, 410), System.Array.Empty<(Stat, float)>());
            path9440.Extra = null; path9440.Icon = "v2:attribute";
            path9440.Category = "Attributes";
            path9440.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "o2340", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5, false) } },
                new NodeOption { Name = "Strength", Id = "o2341", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5, false) } },
                new NodeOption { Name = "Intelligence", Id = "o2342", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5, false) } },
            };

            // Mirror of own9437 across the y axis, back on the 2530 radius.
            Node path9441 = Tree.AddNode("own9441", "Path", NodeSize.Travel, Branch.Core, new Vector2(-2497, -406), System.Array.Empty<(Stat, float)>());
            path9441.Extra = null; path9441.Icon = "v2:attribute";
            path9441.Category = "Attributes";
            path9441.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "o2343", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5, false) } },
                new NodeOption { Name = "Strength", Id = "o2344", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5, false) } },
                new NodeOption { Name = "Intelligence", Id = "o2345", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5, false) } },
            };

            // Mirror of own9436 across the y axis, keeping the 2515 radius.
            Node path9442 = Tree.AddNode("own9442", "Path", NodeSize.Travel, Branch.Core, new Vector2(-886, -2354), System.Array.Empty<(Stat, float)>());
            path9442.Extra = null; path9442.Icon = "v2:attribute";
            path9442.Category = "Attributes";
            path9442.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "o2346", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5, false) } },
                new NodeOption { Name = "Strength", Id = "o2347", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5, false) } },
                new NodeOption { Name = "Intelligence", Id = "o2348", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5, false) } },
            };

            // Mirror of own9435 across the y axis with y off by one (-1959 against -1960), which
            // shifts the radius by less than a unit.
            Node path9443 = Tree.AddNode("own9443", "Path", NodeSize.Travel, Branch.Core, new Vector2(1600, -1959), System.Array.Empty<(Stat, float)>());
            path9443.Extra = null; path9443.Icon = "v2:attribute";
            path9443.Category = "Attributes";
            path9443.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "o2349", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5, false) } },
                new NodeOption { Name = "Strength", Id = "o2350", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5, false) } },
                new NodeOption { Name = "Intelligence", Id = "o2351", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5, false) } },
            };

            // Mirror of own9440 across the y axis.
            Node path9444 = Tree.AddNode("own9444", "Path", NodeSize.Travel, Branch.Core, new Vector2(2482, 410), System.Array.Empty<(Stat, float)>());
            path9444.Extra = null; path9444.Icon = "v2:attribute";
            path9444.Category = "Attributes";
            path9444.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "o2352", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5, false) } },
                new NodeOption { Name = "Strength", Id = "o2353", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5, false) } },
                new NodeOption { Name = "Intelligence", Id = "o2354", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5, false) } },
            };

            // Pairs with own9439. (897, 2365) is about 2529.4 from the origin.
            Node path9445 = Tree.AddNode("own9445", "Path", NodeSize.Travel, Branch.Core, new Vector2(897, 2365), System.Array.Empty<(Stat, float)>());
            path9445.Extra = null; path9445.Icon = "v2:attribute";
            path9445.Category = "Attributes";
            path9445.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "o2355", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5, false) } },
                new NodeOption { Name = "Strength", Id = "o2356", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5, false) } },
                new NodeOption { Name = "Intelligence", Id = "o2357", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5, false) } },
            };

            // Last travel node; it mirrors own9438 across the y axis, and its options take o2358
            // to o2360, ending the id run begun at own9419.
            Node path9446 = Tree.AddNode("own9446", "Path", NodeSize.Travel, Branch.Core, new Vector2(-1596, 1944), System.Array.Empty<(Stat, float)>());
            path9446.Extra = null; path9446.Icon = "v2:attribute";
            path9446.Category = "Attributes";
            path9446.Options = new List<NodeOption>
            {
                new NodeOption { Name = "Dexterity", Id = "o2358", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrFinesse, 5, false) } },
                new NodeOption { Name = "Strength", Id = "o2359", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrMight, 5, false) } },
                new NodeOption { Name = "Intelligence", Id = "o2360", Icon = null, Broken = false, Extra = null, Mods = new List<Mod> { new Mod(Stat.AttrSpirit, 5, false) } },
            };

            // Notables start here, ids own9459 to own9470. They differ from travel nodes in using
            // NodeSize.Notable, a branch other than Core, and fixed stats passed straight to
            // AddNode instead of Options. The tuple array infers as (Stat, float)[] because every
            // element converts to that type, with the whole numbers 5 and 15 widening to float.
            // (-996, -384) is about 1068 from the origin.
            Node ironblood = Tree.AddNode("own9459", "Ironblood", NodeSize.Notable, Branch.War, new Vector2(-996, -384), new[]
            {
                (Stat.HealthRegenPct, 0.15f), (Stat.ArmorFlat, 5), (Stat.AttrMight, 15),
            });
            // Notables whose stats span two areas use a "composite-" icon key and an "X and Y"
            // category, as here. Single-area ones such as Fox's Stride use a plain key.
            ironblood.Extra = null; ironblood.Icon = "v2:composite-health-armour";
            ironblood.Category = "Health and Armour";
            // TopicTerms starts with the category text and then the same topic in Russian. The
            // seven tuple-form notables stop there, while the List<Mod> ones add lowercase terms
            // for their Overs subjects.
            ironblood.TopicTerms = new List<string> { "Health and Armour", "Здоровье и броня" };

            // Dual-attribute notable giving 8 Might plus 8 Finesse instead of 15 of one attribute,
            // placed about 979 from the origin (130² + 970² = 957,800). In this method
            // single-attribute notables sit near 1068 and dual-attribute ones near 979,
            // alternating in id order.
            Node huskarlsMail = Tree.AddNode("own9460", "Huskarl's Mail", NodeSize.Notable, Branch.Flesh, new Vector2(-130, -970), new[]
            {
                (Stat.ArmorPct, 0.15f), (Stat.EvasionRatingPct, 0.075f), (Stat.AttrMight, 8), (Stat.AttrFinesse, 8),
            });
            huskarlsMail.Extra = null; huskarlsMail.Icon = "v2:composite-armour-evasion";
            huskarlsMail.Category = "Armour and Evasion";
            huskarlsMail.TopicTerms = new List<string> { "Armour and Evasion", "Броня и уклонение" };

            // (831, -671) mirrors Hammerfall's (-831, -671) across the y axis, and both give 15 of
            // one attribute.
            Node foxsStride = Tree.AddNode("own9461", "Fox's Stride", NodeSize.Notable, Branch.Wind, new Vector2(831, -671), new[]
            {
                (Stat.EvasionRatingPct, 0.075f), (Stat.MoveSpeedPct, 0.05f), (Stat.AttrFinesse, 15),
            });
            foxsStride.Extra = null; foxsStride.Icon = "v2:evasion";
            foxsStride.Category = "Evasion";
            foxsStride.TopicTerms = new List<string> { "Evasion", "Уклонение" };

            // Five stats, so the tuple list runs over two lines. Two attributes at 8 each place it
            // on the 979 radius at (905, 372).
            Node runewovenCloak = Tree.AddNode("own9462", "Runewoven Cloak", NodeSize.Notable, Branch.Toil, new Vector2(905, 372), new[]
            {
                (Stat.EitrRegenPct, 0.2f), (Stat.EvasionRatingPct, 0.075f), (Stat.ShieldPct, 0.125f),
                (Stat.AttrFinesse, 8), (Stat.AttrSpirit, 8),
            });
            runewovenCloak.Extra = null; runewovenCloak.Icon = "v2:composite-eitr-rune";
            runewovenCloak.Category = "Eitr and Rune Shield";
            runewovenCloak.TopicTerms = new List<string> { "Eitr and Rune Shield", "Эйтр и рунный щит" };

            // Has only two entries. Because one of them is a float, the array still infers as
            // (Stat, float)[]. The same ShieldPct 0.125f appears on Runewoven Cloak and Runeforged
            // Aegis.
            Node galdrWard = Tree.AddNode("own9463", "Galdr Ward", NodeSize.Notable, Branch.Eitr, new Vector2(165, 1055), new[]
            {
                (Stat.ShieldPct, 0.125f), (Stat.AttrSpirit, 15),
            });
            galdrWard.Extra = null; galdrWard.Icon = "v2:rune-shield";
            galdrWard.Category = "Rune Shield";
            galdrWard.TopicTerms = new List<string> { "Rune Shield", "Рунный щит" };

            // (-775, 598) mirrors Battleweaver's (775, 598). MaxEitrPct 0.125f appears here and
            // again on Seidr Chant.
            Node runeforgedAegis = Tree.AddNode("own9464", "Runeforged Aegis", NodeSize.Notable, Branch.Steel, new Vector2(-775, 598), new[]
            {
                (Stat.ArmorPct, 0.15f), (Stat.ShieldPct, 0.125f), (Stat.MaxEitrPct, 0.125f),
                (Stat.AttrSpirit, 8), (Stat.AttrMight, 8),
            });
            runeforgedAegis.Extra = null; runeforgedAegis.Icon = "v2:composite-armour-rune";
            runeforgedAegis.Category = "Armour and Rune Shield";
            runeforgedAegis.TopicTerms = new List<string> { "Armour and Rune Shield", "Броня и рунный щит" };

            // Uses the List<Mod> overload because Overs cannot be expressed in a (Stat, float)
            // tuple. Each Mod takes the stat, its value and false. Attribute Mods use the same
            // constructor with no initializer.
            Node hammerfall = Tree.AddNode("own9465", "Hammerfall", NodeSize.Notable, Branch.Jotun, new Vector2(-831, -671), new List<Mod>
            {
                new Mod(Stat.AilmentBuildPct, 0.4f, false) { Overs = new[] { Subject.Staggering } },
                new Mod(Stat.DamagePct, 0.15f, false) { Overs = new[] { Subject.Melee } },
                new Mod(Stat.AttrMight, 15, false),
            });
            hammerfall.Extra = null; hammerfall.Icon = "v2:melee";
            hammerfall.Category = "Melee";
            // After the category pair, the terms name the Overs subjects: "stagger" for
            // Subject.Staggering, and "melee" and "in melee" for Subject.Melee.
            hammerfall.TopicTerms = new List<string> { "Melee", "Ближний бой", "stagger", "melee", "in melee" };

            // Two DamagePct Mods of 0.15f, kept as separate entries so each carries one Subject in
            // Overs: Melee for one and Projectile for the other. (130, -970) mirrors Huskarl's
            // Mail at (-130, -970).
            Node armsOfTheNorth = Tree.AddNode("own9466", "Arms of the North", NodeSize.Notable, Branch.Legion, new Vector2(130, -970), new List<Mod>
            {
                new Mod(Stat.DamagePct, 0.15f, false) { Overs = new[] { Subject.Melee } },
                new Mod(Stat.DamagePct, 0.15f, false) { Overs = new[] { Subject.Projectile } },
                new Mod(Stat.AttrMight, 8, false), new Mod(Stat.AttrFinesse, 8, false),
            });
            armsOfTheNorth.Extra = null; armsOfTheNorth.Icon = "v2:general-combat";
            armsOfTheNorth.Category = "Combat";
            // Adds two terms per Overs subject after the category pair, one plain and one phrased
            // as "in melee" or "with projectiles".
            armsOfTheNorth.TopicTerms = new List<string> { "Combat", "Бой", "melee", "in melee", "projectile", "with projectiles" };

            // Back to tuple form, since none of its three stats has an Overs subject, so this
            // DamagePct 0.2f carries no Subject restriction. (997, -384) mirrors Ironblood's
            // (-996, -384) to within one unit.
            Node ullrsDraw = Tree.AddNode("own9467", "Ullr's Draw", NodeSize.Notable, Branch.Wind, new Vector2(997, -384), new[]
            {
                (Stat.DamagePct, 0.2f), (Stat.DrawSpeedPct, 0.1f), (Stat.AttrFinesse, 15),
            });
            ullrsDraw.Extra = null; ullrsDraw.Icon = "v2:bow";
            ullrsDraw.Category = "Bows";
            ullrsDraw.TopicTerms = new List<string> { "Bows", "Луки" };

            // Six Mods, the most of any node in this method. Only the DamagePct entry carries
            // Overs (Subject.Attack); CritDamagePct, AttackSpeedPct and CastSpeedPct use the
            // constructor alone.
            Node battleweaver = Tree.AddNode("own9468", "Battleweaver", NodeSize.Notable, Branch.Disciple, new Vector2(775, 598), new List<Mod>
            {
                new Mod(Stat.CritDamagePct, 0.15f, false),
                new Mod(Stat.DamagePct, 0.15f, false) { Overs = new[] { Subject.Attack } },
                new Mod(Stat.AttackSpeedPct, 0.05f, false),
                new Mod(Stat.CastSpeedPct, 0.05f, false), new Mod(Stat.AttrSpirit, 8, false), new Mod(Stat.AttrFinesse, 8, false),
            });
            battleweaver.Extra = null; battleweaver.Icon = "v2:general-combat";
            battleweaver.Category = "Combat";
            // Shares the "Combat" category and "v2:general-combat" icon with Arms of the North.
            // Its extra terms follow its single Subject.Attack restriction.
            battleweaver.TopicTerms = new List<string> { "Combat", "Бой", "attack", "with attacks" };

            // (-166, 1055) mirrors Galdr Ward's (165, 1055) to within one unit. One
            // Spell-restricted DamagePct plus 15 Spirit makes it a single-attribute notable on the
            // 1068 radius.
            Node seidrChant = Tree.AddNode("own9469", "Seidr Chant", NodeSize.Notable, Branch.Vara, new Vector2(-166, 1055), new List<Mod>
            {
                new Mod(Stat.DamagePct, 0.15f, false) { Overs = new[] { Subject.Spell } },
                new Mod(Stat.AttrSpirit, 15, false), new Mod(Stat.MaxEitrPct, 0.125f, false),
            });
            seidrChant.Extra = null; seidrChant.Icon = "v2:spell";
            seidrChant.Category = "Spells";
            seidrChant.TopicTerms = new List<string> { "Spells", "Заклинания", "spell", "with spells" };

            // The only Mod in the method with an explicit Form: CritChance, whose name has no Pct
            // suffix, is set to Form.Inc with 0.3f. Every other Mod keeps the Mod type's default
            // Form. Its Spell DamagePct value matches Seidr Chant's 0.15f.
            Node seidrConfluence = Tree.AddNode("own9470", "Seidr Confluence", NodeSize.Notable, Branch.Seidr, new Vector2(-905, 372), new List<Mod>
            {
                new Mod(Stat.CritChance, 0.3f, false) { Form = Form.Inc },
                new Mod(Stat.AreaPct, 0.1f, false),
                new Mod(Stat.DamagePct, 0.15f, false) { Overs = new[] { Subject.Spell } },
                new Mod(Stat.AttrMight, 8, false), new Mod(Stat.AttrSpirit, 8, false),
            });
            seidrConfluence.Extra = null; seidrConfluence.Icon = "v2:spell";
            seidrConfluence.Category = "Spells";
            // Same icon, category and terms as Seidr Chant, so the two notables share one topic.
            // (-905, 372) mirrors Runewoven Cloak's (905, 372) on the 979 radius.
            seidrConfluence.TopicTerms = new List<string> { "Spells", "Заклинания", "spell", "with spells" };
        }
    }
}
