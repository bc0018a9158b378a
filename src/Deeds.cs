/*
 * Keeps per-character trade deed records in the local player's m_customData and turns them into
 * trade points and on-screen notices. Game hooks feed Add, directly or through DeedCredit.Give:
 * tree felling, rock breaking through two Harmony patches on Destructible, kills and harvests. Add
 * raises a counter's current count and its highest count. The static constructor numbers each
 * trade's tiers in All and replaces each main road's line with the layered lines from Layers.
 * Halves, Prefix and Award then read the highest counts to find the halves done per tier and the
 * points owed on the loaded sheet. KeepEarnedRaised and KeepEarnedSeconds write one-time flags so
 * halves earned under earlier thresholds are kept, and Wipe removes every record under Key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using PassiveTree.UI;
using TMPro;
using UnityEngine;
using Splatform;

namespace PassiveTree {
    public static class Deeds {
        /// <summary>
        /// Every record this class writes to m_customData starts with this prefix, including the
        /// one-time markers, so Wipe can find all of them by prefix alone.
        /// </summary>
        public const string Key = "pt.prof.";

        // Deeds per trade in tier order: the counter and the count it needs.
        // A tier past the first also asks for the previous tier's deed at twice its count.
        private static readonly Dictionary<string, (string d, int t)[]> Layers = new Dictionary<string, (string, int)[]> {
            // Traced through LinesFor, woodcutter tier 3 becomes two lines: fine at 30 (15 * 2)
            // and ancient at 12.
            ["woodcutter"] = new[] { ("soft", 12), ("fine", 15), ("ancient", 12), ("ygg", 10) },
            ["miner"] = new[] { ("copper", 25), ("scrap", 60), ("silver", 40), ("flame", 25) },
            ["hunter"] = new[] { ("game", 10), ("wolf", 5), ("lox", 6), ("serpent", 2) },
            ["farmer"] = new[] { ("roots", 40), ("onion", 50), ("grain", 30), ("mist", 60) },
            ["forager"] = new[] { ("rasp", 50), ("blue", 50), ("mush", 40), ("cloud", 40) },
            ["cook"] = new[] { ("roast", 15), ("pot", 10), ("bake", 25), ("feast", 20) },
            ["brewer"] = new[] { ("base", 6), ("tap", 6), ("keg", 20), ("oil", 10) },
            ["sailor"] = new[] { ("sail", 20), ("ocean", 15), ("voyage", 40), ("longship", 60) },
            ["fisher"] = new[] { ("perch", 10), ("sea", 5), ("deep", 10), ("far", 5) },
            ["builder"] = new[] { ("wood", 25), ("fine", 15), ("stone", 100), ("marble", 75) },
            ["smith"] = new[] { ("bronze", 3), ("iron", 5), ("silver", 6), ("black", 6) },
            ["beekeeper"] = new[] { ("hives", 2), ("honey", 15), ("comb", 50), ("queen", 100) },
            ["herder"] = new[] { ("boar", 2), ("young", 3), ("wolf", 2), ("lox", 2) },
            ["pathfinder"] = new[] { ("walk", 50), ("map", 500), ("nights", 48), ("far", 60) },
        };

        /// <summary>
        /// Builds the lines a main road must meet for a 1-based tier of a trade; the static
        /// constructor calls it once per main road in All.
        /// </summary>
        private static Line[] LinesFor(string trade, int tier) {
            (string d, int t)[] layer;
            // A null result makes the static constructor keep the single line the Rule constructor
            // built from the counter and count written in All.
            if (!Layers.TryGetValue(trade, out layer) || tier < 1 || tier > layer.Length) {
                return null; // no layered deeds for this trade or tier
            }
            // Tier 1 has no earlier tier, so its only line is its own deed at its own count.
            if (tier == 1) {
                return new[] { new Line(layer[0].d, layer[0].t) };
            }
            // Every later tier is two deeds: the previous tier's deed at twice its count, and this tier's own
            var before = layer[tier - 2];
            var now = layer[tier - 1];
            // For miner tier 2, before is ("copper", 25) and now is ("scrap", 60), giving copper
            // 50 and scrap 60.
            return new[] { new Line(before.d, before.t * 2), new Line(now.d, now.t) };
        }

        /// <summary>
        /// An immutable pair of a counter name and the highest count it must reach for a line to
        /// count as met.
        /// </summary>
        public sealed class Line {
            public readonly string Counter;
            public readonly int Need;
            public Line(string counter, int need) { Counter = counter; Need = need; }
        }

        /// <summary> A tier of a trade's deeds, with an optional second road (Alt) that opens it as well.</summary>
        public class Rule {
            public readonly string Trade;
            public readonly string Title;
            public readonly string Hint;
            public readonly Rule Alt;
            /// <summary> Counter and count as written in All, kept when the layered lines replace Counter and Need. </summary>
            internal readonly string Given;
            internal readonly int GivenNeed;
            /// <summary>
            /// Given and GivenNeed keep the values written in All after the layered lines overwrite
            /// Counter and Need. Marking the alt as Second here is the only place Second is ever
            /// set.
            /// </summary>
            public Rule(string trade, string counter, int need, string title, string hint, Rule alt = null) {
                Trade = trade; Counter = counter; Need = need; Title = title; Hint = hint; Alt = alt;
                Given = counter; GivenNeed = need;
                // This single line stands until the static constructor replaces it. Second roads
                // (Alt) are never replaced, so they keep this line for good.
                Lines = new[] { new Line(counter, need) };
                if (alt != null) alt.Second = true;
            }
            /// <summary>
            /// Counter of the first line; replaced from the layered lines when the deeds are numbered.
            /// </summary>
            public string Counter {
                get; internal set;
            }

            /// <summary>
            /// For a main road this is the first layered line's count after numbering, which can
            /// belong to the previous tier's deed. For woodcutter tier 2 it is soft at 24, not the
            /// fine at 8 written in All.
            /// </summary>
            public int Need {
                get; internal set;
            }

            public Line[] Lines {
                get; internal set;
            }

            /// <summary>
            /// True only for a rule passed as another rule's alt. FullNeed reads it to tell second
            /// roads from tiers that have no second road.
            /// </summary>
            public bool Second {
                get; private set;
            }
            /// <summary> Text key, set when the deeds are numbered (deed.trade.tN.a, or .b for the second road). </summary>
            public string Key {
                get; internal set;
            }
            /// <summary>
            /// Both fall back to the English Title and Hint written in All when L.Id finds no text
            /// for the key set at numbering.
            /// </summary>
            public string Shown => L.Id(Key + ".name", Title);
            public string Told => L.Id(Key + ".hint", Hint);

            /// <summary> The roads of this tier: this one first, then the second road if there is one </summary>
            public IEnumerable<Rule> Roads {
                // Yields the main road before the second road, so Roads and Best see each tier's
                // roads in that order.
                get {
                    yield return this;
                    if (Alt != null) yield return Alt;
                }
            }
        }

        /// <summary>
        /// The order of rules within a trade is the tier order: the static constructor numbers
        /// tiers by it, and Prefix, Current and Award walk tiers in this order. For main roads the
        /// counter and count written here only survive as Given and GivenNeed once Layers supplies
        /// lines.
        /// </summary>
        public static readonly Rule[] All = new[] {
            // Лесоруб
            new Rule("woodcutter", "soft", 10, "First clearing", "Fell 12 beeches, firs or pines",
                new Rule("woodcutter", "fine", 5, "First Hardwood", "Fell 5 birches or oaks")),
            new Rule("woodcutter", "fine", 8, "Hard timber", "Fell 24 beeches, firs or pines and 15 birches or oaks",
                new Rule("woodcutter", "soft", 15, "Sea of Firs", "Fell 15 beeches, firs or pines")),
            new Rule("woodcutter", "ancient", 10, "Ancient trunks", "Fell 30 birches or oaks and 12 ancient trees of the swamp",
                new Rule("woodcutter", "fine", 20, "Oak and Birch", "Fell 20 birches or oaks")),
            new Rule("woodcutter", "ygg", 15, "Roots of Yggdrasil", "Fell 24 ancient trees of the swamp and 10 Yggdrasil shoots",
                new Rule("woodcutter", "ancient", 30, "Swamp Cleared", "Fell 30 ancient trees of the swamp")),
            // Шахтёр
            new Rule("miner", "copper", 25, "First seam", "Break 25 blocks of copper or tin vein",
                new Rule("miner", "scrap", 50, "Rust in the Mud", "Break 50 scrap iron piles")),
            new Rule("miner", "scrap", 250, "Iron of the swamp", "Break 50 blocks of copper or tin vein and 60 scrap iron piles",
                new Rule("miner", "copper", 60, "Copper Mine", "Break 60 blocks of copper or tin vein")),
            new Rule("miner", "silver", 125, "Silver under snow", "Break 120 scrap iron piles and 40 blocks of silver vein",
                new Rule("miner", "scrap", 500, "Bog Iron Hauler", "Break 500 scrap iron piles")),
            new Rule("miner", "flame", 75, "Fiery rock", "Break 80 blocks of silver vein and 25 blocks of flametal",
                new Rule("miner", "silver", 200, "Silver Seam Spent", "Break 200 blocks of silver vein")),
            // Охотник
            new Rule("hunter", "game", 10, "First Trail", "Hunt 10 deer and boars",
                new Rule("hunter", "wolf", 3, "Lone Wolf", "Hunt 3 wolves")),
            new Rule("hunter", "wolf", 20, "Wolf Winter", "Hunt 20 deer and boars and 5 wolves",
                new Rule("hunter", "game", 30, "Forest Hunt", "Hunt 30 deer and boars")),
            new Rule("hunter", "lox", 15, "Lox of the Plains", "Hunt 10 wolves and 6 lox",
                new Rule("hunter", "wolf", 30, "Winter Pack", "Hunt 30 wolves")),
            new Rule("hunter", "serpent", 3, "Sea Serpent", "Hunt 12 lox and 2 sea serpents",
                new Rule("hunter", "lox", 30, "Herd of the Plains", "Hunt 30 lox")),
            // Фермер
            new Rule("farmer", "roots", 40, "First Bed", "Harvest 40 carrots or turnips from your own beds",
                new Rule("farmer", "grain", 25, "First Ears", "Harvest 25 barley or flax from your own beds")),
            new Rule("farmer", "onion", 75, "Year of the Onion", "Harvest 80 carrots or turnips from your own beds and 50 onions from your own beds",
                new Rule("farmer", "roots", 125, "Full Cellar", "Harvest 125 carrots or turnips from your own beds")),
            new Rule("farmer", "grain", 250, "Barley and Flax", "Harvest 100 onions from your own beds and 30 barley or flax from your own beds",
                new Rule("farmer", "onion", 125, "Onion Field", "Harvest 125 onions from your own beds")),
            new Rule("farmer", "mist", 500, "Mushroom Grove", "Harvest 60 barley or flax from your own beds, and grow and harvest 60 magecaps or jotun puffs",
                new Rule("farmer", "grain", 750, "Granary", "Harvest 750 barley or flax from your own beds")),
            // Первопроходец
            new Rule("pathfinder", "walk", 50, "First Trails", "Walk 50 hundred-metre stretches on foot",
                new Rule("pathfinder", "biomes", 5, "Five Lands", "Set foot in five different lands")),
            new Rule("pathfinder", "map", 1000, "Blank Spots", "Walk 100 hundred-metre stretches on foot, and reveal 500 map cells",
                new Rule("pathfinder", "stones", 50, "Voices of Stone", "Read 50 different runestones")),
            new Rule("pathfinder", "nights", 20, "Nights on the Road", "Reveal 1000 map cells, and spend 48 hours of night at least five hundred metres from your own bed",
                new Rule("pathfinder", "walk", 1000, "The Long Road", "Walk 100 km on foot (counted in hundreds of meters)")),
            new Rule("pathfinder", "far", 60, "World's Edge", "Spend 96 hours of night at least five hundred metres from your own bed, and get 60 hundred metres away from your own bed",
                new Rule("pathfinder", "biomes", 9, "All Lands", "Set foot in every land of the world")),
            // Повар
            new Rule("cook", "roast", 15, "Heat of the Fire", "Take 15 cooked pieces off the fire",
                new Rule("cook", "pot", 8, "First Stew", "Cook 8 dishes in the cauldron")),
            new Rule("cook", "pot", 25, "Cauldron", "Take 30 cooked pieces off the fire, and cook 10 dishes in the cauldron",
                new Rule("cook", "roast", 40, "Keeper of the Fire", "Take 40 cooked pieces off the fire")),
            new Rule("cook", "bake", 60, "Oven", "Cook 20 dishes in the cauldron, and bake 25 dishes in the oven",
                new Rule("cook", "pot", 50, "Kitchen Day", "Cook 50 dishes in the cauldron")),
            new Rule("cook", "feast", 50, "Feast", "Bake 50 dishes in the oven, and cook 20 dishes that give 60+ health",
                new Rule("cook", "bake", 75, "Baker", "Bake 75 dishes in the oven")),
            // Варщик
            new Rule("brewer", "tap", 5, "First Barrel", "Brew 6 mead bases",
                new Rule("brewer", "base", 5, "First Base", "Brew 5 mead bases")),
            new Rule("brewer", "base", 20, "Mead Brewer's Cauldron", "Brew 12 mead bases, and pour 6 barrels of mead",
                new Rule("brewer", "tap", 15, "Row of Barrels", "Pour 15 barrels of mead")),
            new Rule("brewer", "oil", 20, "Oils", "Pour 12 barrels of mead and 20 barrels of mead",
                new Rule("brewer", "base", 50, "Brewery", "Brew 50 mead bases")),
            new Rule("brewer", "keg", 60, "Cellar", "Pour 40 barrels of mead, and brew 10 weapon oils",
                new Rule("brewer", "oil", 40, "Oil Cellar", "Brew 40 weapon oils")),
            // Собиратель
            new Rule("forager", "rasp", 15, "Raspberry Patch", "Pick 50 wild raspberries - grown in the wild, not on your plots",
                new Rule("forager", "blue", 15, "First Blueberries", "Pick 15 wild blueberries or thistles - grown in the wild, not on your plots")),
            new Rule("forager", "blue", 20, "Forest Berries", "Pick 100 wild raspberries and 50 wild blueberries or thistles - grown in the wild, not on your plots",
                new Rule("forager", "rasp", 25, "Raspberry Season", "Pick 25 wild raspberries - grown in the wild, not on your plots")),
            new Rule("forager", "mush", 60, "Mushroom Spot", "Pick 100 wild blueberries or thistles, and collect 40 wild mushrooms - grown in the wild, not on your plots",
                new Rule("forager", "blue", 60, "Berry Picker", "Pick 60 wild blueberries or thistles - grown in the wild, not on your plots")),
            new Rule("forager", "cloud", 150, "Cloudberry", "Collect 80 wild mushrooms, and pick 40 wild cloudberries - grown in the wild, not on your plots",
                new Rule("forager", "mush", 150, "Mushroom Year", "Collect 150 wild mushrooms - grown in the wild, not on your plots")),
            // Мореход
            new Rule("sailor", "sail", 20, "First Voyage", "Sail 20 hundred-metre stretches at your own helm",
                new Rule("sailor", "ocean", 15, "First Open Water", "Sail 1.5 km across the ocean at the helm")),
            new Rule("sailor", "voyage", 50, "Long-Distance Sailing", "Sail 40 hundred-metre stretches at your own helm and 15 hundred-metre stretches across the ocean at the helm",
                new Rule("sailor", "ocean", 25, "Out of Sight of Land", "Sail 2.5 km across the ocean at the helm")),
            new Rule("sailor", "ocean", 60, "Open Ocean", "Sail 30 hundred-metre stretches across the ocean at the helm and 40 hundred-metre stretches at your own helm",
                new Rule("sailor", "longship", 150, "Drakkar's Maiden Voyage", "Sail 15 km at the helm of a drakkar")),
            new Rule("sailor", "longship", 250, "Drakkar", "Sail 80 hundred-metre stretches at your own helm and 60 hundred-metre stretches at the helm of a drakkar",
                new Rule("sailor", "ocean", 125, "Ocean Crossing", "Sail 12.5 km across the ocean at the helm")),
            // Рыбак
            new Rule("fisher", "perch", 10, "First Catch", "Catch 10 perch or pike",
                new Rule("fisher", "sea", 3, "First Sea Fish", "Catch 3 tuna, coral cod, or pufferfish")),
            new Rule("fisher", "sea", 10, "Sea Fish", "Catch 20 perch or pike and 5 tuna, coral cod, or pufferfish",
                new Rule("fisher", "perch", 30, "Full Net", "Catch 30 perch or pike")),
            new Rule("fisher", "deep", 15, "Dark Waters", "Catch 10 tuna, coral cod, or pufferfish and 10 tetras, trollfish, herring, or groupers",
                new Rule("fisher", "sea", 25, "Sea Harvest", "Catch 25 tuna, coral cod, or pufferfish")),
            new Rule("fisher", "far", 10, "Edge of the World", "Catch 20 tetras, trollfish, herring, or groupers and 5 anglerfish, northern salmon, or magma fish",
                new Rule("fisher", "deep", 30, "Dark Depths", "Catch 30 tetras, trollfish, herring, or groupers")),
            // Мастер построек
            new Rule("builder", "wood", 25, "First Log", "Place 25 wooden pieces",
                new Rule("builder", "fine", 5, "First Hewn Beam", "Place 5 fine wood or core wood pieces")),
            new Rule("builder", "fine", 15, "Hewn Oak", "Place 50 wooden pieces and 15 fine wood or core wood pieces",
                new Rule("builder", "wood", 75, "Village of Logs", "Place 75 wooden pieces")),
            new Rule("builder", "stone", 150, "Mason", "Place 30 fine wood or core wood pieces and 100 stone pieces",
                new Rule("builder", "fine", 75, "Hewn Hall", "Place 75 fine wood or core wood pieces")),
            new Rule("builder", "marble", 150, "Black Marble", "Place 200 stone pieces and 75 black marble pieces",
                new Rule("builder", "stone", 500, "Stone Keep", "Place 500 stone pieces")),
            // Кузнец
            new Rule("smith", "bronze", 3, "Bronze", "Forge or upgrade 3 bronze items",
                new Rule("smith", "iron", 2, "First Iron", "Forge or upgrade 2 iron items")),
            new Rule("smith", "iron", 10, "Iron", "Forge or upgrade 6 bronze items and 5 iron items",
                new Rule("smith", "bronze", 20, "Bronze Age", "Forge or upgrade 20 bronze items")),
            new Rule("smith", "silver", 12, "Silver", "Forge or upgrade 10 iron items and 6 silver items",
                new Rule("smith", "iron", 30, "Iron Age", "Forge or upgrade 30 iron items")),
            new Rule("smith", "black", 12, "Black Metal", "Forge or upgrade 12 silver items and 6 items made of black metal or flametal",
                new Rule("smith", "silver", 30, "Silver Age", "Forge or upgrade 30 silver items")),
            // Пчеловод
            new Rule("beekeeper", "honey", 15, "First Honey", "Place 2 hives",
                new Rule("beekeeper", "hives", 2, "First Hive", "Place 2 hives")),
            new Rule("beekeeper", "hives", 5, "Apiary", "Place 4 hives, and gather 15 honey",
                new Rule("beekeeper", "honey", 40, "Honey Store", "Gather 40 honey")),
            new Rule("beekeeper", "comb", 100, "Honey Year", "Gather 30 honey and 50 honey",
                new Rule("beekeeper", "hives", 12, "Row of Hives", "Place 12 hives")),
            new Rule("beekeeper", "queen", 300, "Master of the Apiary", "Gather 100 honey and 100 honey",
                new Rule("beekeeper", "hives", 20, "Bee Yard", "Place 20 hives")),
            // Скотовод
            new Rule("herder", "boar", 2, "First Pen", "Tame 2 boars",
                new Rule("herder", "young", 3, "First Litter", "Wait for 3 offspring from your animals")),
            new Rule("herder", "young", 4, "Offspring", "Tame 4 boars, and wait for 3 offspring from your animals",
                new Rule("herder", "boar", 3, "Full Pen", "Tame 3 boars")),
            new Rule("herder", "wolf", 3, "Wolf Pack", "Wait for 6 offspring from your animals, and tame 2 wolves",
                new Rule("herder", "young", 8, "Growing Herd", "Wait for 8 offspring from your animals")),
            new Rule("herder", "lox", 4, "Lox in the Pen", "Tame 4 wolves and 2 lox",
                new Rule("herder", "wolf", 4, "Wolf Kennel", "Tame 4 wolves")),
        };

        // Tier thresholds as they stood before they were raised: a count that met one keeps the halves it earned then.
        private static readonly (string t, string d, int n)[] RaisedIn2609 = {
            ("miner", "scrap", 100), ("miner", "silver", 80), ("miner", "flame", 40),
            ("hunter", "lox", 10), ("hunter", "serpent", 1),
            ("farmer", "onion", 50), ("farmer", "grain", 100), ("farmer", "mist", 30),
            ("cook", "pot", 20), ("cook", "bake", 20), ("cook", "feast", 20),
            ("brewer", "oil", 10), ("brewer", "keg", 40),
            ("forager", "cloud", 100), ("sailor", "longship", 200), ("fisher", "deep", 10), ("fisher", "far", 5),
            ("builder", "stone", 50), ("builder", "marble", 30), ("smith", "silver", 10), ("smith", "black", 10),
            ("herder", "wolf", 2), ("herder", "lox", 1),
        };

        /// <summary>
        /// Runs once before the class is first used. It numbers each trade's rules in All in order
        /// and replaces each main road's lines with the layered ones.
        /// </summary>
        static Deeds() {
            var tiers = new Dictionary<string, int>();
            foreach (var rule in All) {
                int had;
                // The running tier per trade starts at 1 for the first rule of a trade seen in
                // All; trades interleaved in All would still number correctly.
                var tier = (tiers.TryGetValue(rule.Trade, out had) ? had : 0) + 1;
                tiers[rule.Trade] = tier;
                // A key such as deed.woodcutter.t2.a is the base that Shown and Told extend with
                // .name and .hint.
                rule.Key = "deed." + rule.Trade + ".t" + tier + ".a";
                var lines = LinesFor(rule.Trade, tier);
                if (lines != null) {
                    // Counter and Need are taken from the first layered line so older callers that
                    // read only Counter and Need see the first line, not the deed written in All.
                    rule.Lines = lines;
                    rule.Counter = lines[0].Counter;
                    rule.Need = lines[0].Need;
                }
                if (rule.Alt != null) {
                    // The second road shares the tier number and gets the .b suffix; its own
                    // single line is left as written.
                    rule.Alt.Key = "deed." + rule.Trade + ".t" + tier + ".b";
                }
            }
        }

        /// <summary>
        /// Lazily filters All each time it is enumerated, keeping All's order, so each call re-runs
        /// the filter.
        /// </summary>
        public static IEnumerable<Rule> Of(string trade) {
            return All.Where(r => r.Trade == trade);
        }

        private static Player Owner => Player.m_localPlayer;
        /// <summary>
        /// Key of the highest count ever reached; this is the count every deed check (RoadDone,
        /// Halves) is judged on.
        /// </summary>
        private static string Path(string trade, string counter) { return Key + trade + ".did." + counter; }
        /// <summary> Current count of a counter, which can go down again; Path keeps the highest count reached. </summary>
        private static string Standing(string trade, string counter) { return Key + trade + ".now." + counter; }

        /// <summary>
        /// Reads the highest count from m_customData. A null player, missing key or unparsable
        /// value all read as 0.
        /// </summary>
        public static int Count(Player p, string trade, string counter) {
            string value;
            int n;
            return p?.m_customData != null && p.m_customData.TryGetValue(Path(trade, counter), out value) && int.TryParse(value, out n) ? n : 0;
        }

        /// <summary>
        /// Uses only the road's first line, so for two-line roads it shows progress on the
        /// carried-over deed alone.
        /// </summary>
        public static int Done(Player p, Rule rule) {
            return rule == null ? 0 : Done(p, rule.Trade, rule.Lines[0]);
        }
        private static int Done(Player p, string trade, Line line) {
            var n = Count(p, trade, line.Counter);
            // Below the need the shown count is the current count, capped at the need; once the
            // highest count meets the need it stays at the need. Example: highest 20, current 14,
            // need 24 shows 14; highest 30 shows 24 even if the current count fell to 5.
            return n < line.Need ? Mathf.Min(Now(p, trade, line.Counter), line.Need) : line.Need;
        }

        /// <summary> Share of a road done: the counts of its lines summed against their needs</summary>
        public static float Share(Player p, Rule rule) {
            // An unnumbered or empty road counts as no progress rather than dividing by zero.
            if (rule == null || rule.Lines == null || rule.Lines.Length == 0) {
                return 0f;
            }
            var done = 0;
            var all = 0;
            foreach (var line in rule.Lines) {
                // Each line adds at most its need, so a surplus on one line cannot make up for
                // another. Example woodcutter tier 2: soft 40 adds 24, fine 5 adds 5, giving 29 of
                // 39, about 0.74.
                done += Done(p, rule.Trade, line);
                all += line.Need;
            }
            return all > 0 ? Mathf.Clamp01(done / (float)all) : 0f;
        }

        /// <summary> The count shown as the goal: a tier without a second road needs twice its count for both halves</summary>
        public static int FullNeed(Rule road) {
            // Example: a standalone rule with Need 10 and no Alt shows 20, since its second half
            // needs 2 * Need in Halves. A main road with an Alt, or the Alt itself, shows just its
            // Need.
            return road == null ? 0 : road.Alt != null || road.Second ? road.Need : road.Need * 2;
        }

        /// <summary> The largest share done of any road of the tier</summary>
        public static float TierShare(Player p, Rule rule) {
            if (rule == null) {
                return 0f;
            }
            var share = 0f;
            foreach (var road in rule.Roads) {
                share = Mathf.Max(share, Share(p, road));
            }
            return share;
        }

        /// <summary>
        /// Checks the highest counts, not the current ones, so a road stays done after items are
        /// taken away. A null player or unnumbered road is never done.
        /// </summary>
        public static bool RoadDone(Player p, Rule road) {
            if (road == null || p == null || road.Lines == null) {
                return false;
            }
            foreach (var line in road.Lines) {
                if (Count(p, road.Trade, line.Counter) < line.Need) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Gives the halves done for a tier, 0 to 2; Prefix, Current and Award build on it.
        /// </summary>
        public static int Halves(Player p, Rule rule) {
            if (rule == null || p == null) {
                return 0;
            }
            var count = Count(p, rule.Trade, rule.Counter);
            if (rule.Alt == null) {
                // Without a second road the same counter earns both halves: Need 10 gives one half
                // at 10 and two at 20.
                return (count >= rule.Need ? 1 : 0) + (count >= rule.Need * 2 ? 1 : 0);
            }
            // With a second road each road done is one half, in either order.
            var done = (RoadDone(p, rule) ? 1 : 0) + (RoadDone(p, rule.Alt) ? 1 : 0);
            // The kept flags only fill gaps: a flag never adds a half beyond what the roads leave
            // missing, and the result is capped at 2 below.
            if (done < 1 && KeptFirst(p, rule)) {
                done++; // first half earned under an earlier threshold
            }
            if (done < 2 && Kept(p, rule)) {
                done++; // second half earned under an earlier rule
            }
            return Mathf.Min(done, 2);
        }

        /// <summary>
        /// Keyed by Given, the counter written in All, so the flag stays tied to the tier even
        /// though Counter was replaced by the layered line.
        /// </summary>
        private static string KeptPath(Rule rule) {
            return Key + rule.Trade + ".twice." + rule.Given;
        }

        private static bool Kept(Player p, Rule rule) {
            return p?.m_customData != null && p.m_customData.ContainsKey(KeptPath(rule));
        }

        /// <summary> Marks a first half earned under an earlier threshold</summary>
        private static string KeptFirstPath(Rule rule) {
            return Key + rule.Trade + ".had." + rule.Given;
        }

        private static bool KeptFirst(Player p, Rule rule) {
            return p?.m_customData != null && p.m_customData.ContainsKey(KeptFirstPath(rule));
        }

        /// <summary>
        /// The stored values differ: RaisedDone is only checked for presence, while KeptDone holds
        /// a number that KeepEarnedSeconds compares.
        /// </summary>
        private const string KeptDone = Key + "kept2";
        private const string RaisedDone = Key + "kept3";

        /// <summary> Runs once per character: tiers whose counts met the thresholds before they were raised keep their halves</summary>
        public static void KeepEarnedRaised(Player p) {
            // Once the marker is present the pass never repeats for this character, even if counts
            // have grown since.
            if (p?.m_customData == null || p.m_customData.ContainsKey(RaisedDone)) {
                return;
            }
            // The marker is written before the loop, so the pass counts as done even if no row
            // matches or qualifies.
            p.m_customData[RaisedDone] = "1";
            var kept = 0;
            foreach (var row in RaisedIn2609) {
                // Looks only at main roads (Of), matched on the counter given in All. A row with
                // no match is skipped silently.
                var rule = Of(row.t).FirstOrDefault(r => r.Given == row.d);
                if (rule == null) {
                    continue;
                }
                var count = Count(p, row.t, row.d);
                // Both flags can be set by one row. The two checks are independent, so reaching
                // twice the old threshold sets the first-half flag too.
                if (count >= row.n) {
                    p.m_customData[KeptFirstPath(rule)] = "1";
                    kept++;
                }
                if (count >= row.n * 2) {
                    p.m_customData[KeptPath(rule)] = "1";
                    kept++;
                }
            }
            if (kept > 0) {
                // Logged only when at least one flag was written.
                Plugin.Log?.LogInfo($"[Вехи] ступеней, закрытых по прежнему порогу, сохранено: {kept}");
            }
        }

        /// <summary>
        /// Keeps second halves earned under the earlier rule, where twice the count opened the second half,
        /// for tiers that have a second road. Runs again only when the number of such tiers grew.
        /// </summary>
        public static void KeepEarnedSeconds(Player p) {
            if (p?.m_customData == null) {
                return;
            }
            // The number of tiers with a second road serves as a version: the pass runs again only
            // when this number exceeds the one stored.
            var count = 0;
            foreach (var rule in All) {
                if (rule.Alt != null) {
                    count++;
                }
            }
            var kept = 0;
            var done = 0;
            if (p.m_customData.TryGetValue(KeptDone, out var raw)) {
                // A stored value that does not parse counts as 4. A character with no marker
                // starts at 0 and so always runs the pass once.
                done = int.TryParse(raw, out var n) ? n : 4;
            }
            // Already run for at least this many tiers; nothing to do.
            if (done >= count) {
                return;
            }
            // Written before checking any counts and in invariant culture, so int.TryParse reads
            // it back on the next call.
            p.m_customData[KeptDone] = count.ToString(System.Globalization.CultureInfo.InvariantCulture);
            foreach (var rule in All) {
                // Only main roads that have a second road are checked, at twice the count given
                // in All.
                if (rule.Alt != null && Count(p, rule.Trade, rule.Given) >= rule.GivenNeed * 2) {
                    p.m_customData[KeptPath(rule)] = "1";
                    kept++;
                }
            }
            if (kept > 0) {
                Plugin.Log?.LogInfo($"[Вехи] вторых половин, заработанных по прежнему правилу, сохранено: {kept}");
            }
        }

        /// <summary>
        /// Counts leading tiers with at least one half and stops at the first tier with none.
        /// Halves 2, 1, 0, 2 give 2, because points follow an unbroken run of tiers.
        /// </summary>
        public static int Prefix(Player p, string trade) {
            var n = 0;
            foreach (var rule in Of(trade)) {
                if (Halves(p, rule) <= 0) {
                    break;
                }
                n++;
            }
            return n;
        }

        /// <summary> The current tier, the first one with no half done. Null when every tier has one. </summary>
        public static Rule Current(Player p, string trade) {
            // Uses the same tier order as Prefix, so the current tier is the one at index Prefix
            // when it exists.
            return Of(trade).FirstOrDefault(r => Halves(p, r) == 0);
        }

        /// <summary>
        /// True when some road of the trade counts this counter in one of its lines.
        /// </summary>
        public static bool Knows(string trade, string counter) {
            // Checks second roads too, whose lines are their single line from All.
            foreach (var road in Roads(trade)) {
                if (road.Lines != null) {
                    foreach (var line in road.Lines) {
                        if (line.Counter == counter) {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary> Every counter the trade's roads use, once each, in the order the roads stand </summary>
        public static IEnumerable<string> Counters(string trade) {
            // Ordinal comparison, so counters differing only in case are kept apart.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var road in Roads(trade)) {
                if (road.Lines != null) {
                    foreach (var line in road.Lines) {
                        if (seen.Add(line.Counter)) {
                            yield return line.Counter;
                        }
                    }
                }
            }
        }
        /// <summary> The roads of a trade, each tier's main road then its second one </summary>
        public static IEnumerable<Rule> Roads(string trade) {
            // Flattens each tier into main road then second road, in All's order.
            return Of(trade).SelectMany(r => r.Roads);
        }

        /// <summary> The unfinished road with the largest share done</summary>
        public static Rule Best(Player p, string trade) {
            Rule best = null;
            // Starting below zero lets a road with no progress still be chosen. Because only a
            // strictly larger share replaces the choice, ties go to the earlier road. Null only
            // when every road of the trade is done.
            var share = -1f;
            foreach (var rule in Roads(trade)) {
                if (RoadDone(p, rule)) {
                    continue;
                }
                var s = Share(p, rule);
                if (s > share) {
                    share = s;
                    best = rule;
                }
            }
            return best;
        }

        /// <summary> Standing of a road like "2 / 15 · 0 / 5", one part per line </summary>
        public static string Tally(Player p, Rule rule) {
            // No lines gives an empty string, not a zero tally.
            if (rule?.Lines == null || rule.Lines.Length == 0) {
                return "";
            }
            var text = new StringBuilder();
            foreach (var line in rule.Lines) {
                if (text.Length > 0) {
                    text.Append(" · ");
                }
                // Each part uses the shown count from Done, so it never exceeds its need. Example:
                // "20 / 24 · 3 / 15".
                text.Append(Done(p, rule.Trade, line)).Append(" / ").Append(line.Need);
            }
            return text.ToString();
        }

        /// <summary> The bars of a road, one bar per line</summary>
        public static string Bars(Player p, Rule rule, string gold, string dim) {
            if (rule == null || rule.Lines == null) {
                return "";
            }
            // A single-line road gets one bar through the public Bar overload; longer roads get
            // one bar per line, stacked.
            if (rule.Lines.Length <= 1) {
                return Bar(p, rule, gold, dim);
            }
            var text = new StringBuilder();
            foreach (var line in rule.Lines) {
                text.Append(Bar(p, rule.Trade, line, gold, dim));
            }
            return text.ToString();
        }

        /// <summary> A bar of the road's first line. </summary>
        public static string Bar(Player p, Rule rule, string gold, string dim) {
            // Draws only the first line, so for two-line roads it shows the carried-over deed
            // alone.
            return rule?.Lines == null || rule.Lines.Length == 0 ? "" : Bar(p, rule.Trade, rule.Lines[0], gold, dim);
        }

        private static string Bar(Player p, string trade, Line line, string gold, string dim) {
            var done = Done(p, trade, line);
           // The bar is 26 segments. Example: 5 of 15 gives 26 * 0.333 = 8.67, rounded to 9 filled
           // and 17 dim. A need of 0 or less draws an empty bar.
           var filled = Mathf.Clamp(Mathf.RoundToInt(26f * (line.Need <= 0 ? 0f : (float)done / line.Need)), 0, 26);
           // TextMeshPro rich text: each run of bar characters is tinted and highlighted with the
           // gold or dim colour passed in.
           var bar = $"<color={gold}><mark={gold}>{new string('|', filled)}</mark></color><color={dim}><mark={dim}>{new string('|', 26 - filled)}</mark></color>";
            // line-height=0 keeps the count on the bar's line and voffset lifts it by the bar's height (0.95em)
            return $"<align=center><size=85%>{bar}</size>\n" + $"<line-height=0><voffset=0.95em><b>{done} / {line.Need}</b></voffset><line-height=100%></align>\n";
        }

        /// <summary>
        /// Adds to a counter. When its highest count rises, marks the lines reached,
        /// announces a second half and pays out the points earned.
        /// </summary>
        internal static void Add(string trade, string counter, int amount) {
            // Counters of trades that Professions does not know are dropped before anything is
            // read or written.
            if (Professions.FindTrade(trade) == null) return;
            var p = Owner;
            // Always credits the local player, whoever did the act, and ignores zero or negative
            // amounts.
            if (p?.m_customData == null || amount <= 0) {
                return;
            }
            // c1 is the new current count, c the stored highest, and was the new highest. Example:
            // current 10, highest 12, add 1 gives c1 11 and was 12, so only the current count
            // moves.
            int c1 = Now(p, trade, counter) + amount, c = Count(p, trade, counter), was = Mathf.Max(c, c1);
            // The current count is stored even when the highest does not change, so Take and the
            // shown counts stay in step.
            p.m_customData[Standing(trade, counter)] = c1.ToString();
            // Nothing can newly be reached unless the highest count rose, so marks, notices and
            // points are skipped.
            if (was == c) {
                return;
            }
            // The sheet's halves per tier are read here, before the new highest count is written
            // below, so the comparison after the write shows what this call changed.
            var held = Progress.Peek(p);
            var roads = Of(trade).ToArray();
            var before = new int[roads.Length];
            if (held != null) { for (var i = 0; i < roads.Length; i++) { before[i] = Professions.Halves(held, trade, i); } }
            // From here on Count returns the new highest count.
            p.m_customData[Path(trade, counter)] = was.ToString();
            foreach (var rule in Of(trade)) {
                // A line is marked only on the call where the highest count crosses its need (old
                // below, new at or above), so each mark is made once.
                foreach (var line in rule.Lines) if (line.Counter == counter && c < line.Need && was >= line.Need) ProfStats.Mark(p, trade, "at." + rule.Counter);
                // Second roads are checked on their own counter and marked under the main road's
                // counter with an alt. prefix.
                var twin = rule.Alt; if (twin != null && twin.Counter == counter && c < twin.Need && was >= twin.Need) ProfStats.Mark(p, trade, "alt." + rule.Counter);
            }
            Deeds.Rule first = null, second = null;
            // Compares the sheet's halves before and after: the first tier that just got its first
            // half goes to Award, and every tier that just reached two halves gets an at2. mark.
            if (held != null) for (var i = 0; i < roads.Length; i++) {
                var h = Professions.Halves(held, trade, i);
                if (before[i] == 0 && h > 0 && first == null) { first = roads[i]; }
                if (before[i] < 2 && h >= 2) { if (second == null) second = roads[i]; ProfStats.Mark(p, trade, "at2." + roads[i].Counter); }
            }
            if (second != null && Plugin.NotifyDeeds.Value) {
                // Names the second road when it is done, else the main road, as the one that
                // opened the second half.
                var open = second.Alt != null && RoadDone(p, second.Alt) ? second.Alt : second;
                p.Message(MessageHud.MessageType.Center, string.Format(second.Alt != null ? L.Id("ui.deed.second-road-done", "Second road done: {0} - the second talent is open") : L.Id("ui.deed.deed-done-twice", "Deed done a second time: {0} - the second talent is open"), open.Shown), 0, null, false);
            }
            // Called even when no tier gained a first half; Award then only raises points if the
            // run of tiers grew and names the last tier earned.
            Award(p, trade, first);
        }

        /// <summary> Lowers the current count of a counter - taken off, destroyed, traded away. The highest count stays as it is. </summary>
        internal static void Take(string trade, string counter, int amount) {
            var p = Owner;
            if (p?.m_customData == null || amount <= 0) return;
            // Only the current count goes down, floored at 0; the highest count, and so every deed
            // already done, is left alone.
            p.m_customData[Standing(trade, counter)] = Mathf.Max(0, Now(p, trade, counter) - amount).ToString();
        }

        /// <summary> The current count, or the highest count where no current count is stored</summary>
        private static int Now(Player p, string trade, string counter) {
            // A counter with no current count stored, such as one only raised through Give, reads
            // its highest count instead.
            return p?.m_customData != null && p.m_customData.TryGetValue(Standing(trade, counter), out var held) && int.TryParse(held, out var n) ? n : Count(p, trade, counter);
        }

        private static void Award(Player p, string trade, Rule just = null) {
            // No sheet loaded: nothing to pay into, the counters alone are kept.
            var held = Progress.Peek(p);
            // Without a loaded sheet no points are paid; the counters written by Add remain and
            // Reconcile can pay them later.
            if (held == null) return;
            var earned = Prefix(p, trade);
            // Points are only ever raised here, never lowered, so a lower Prefix leaves stored
            // points as they are.
            if (earned <= Professions.Stored(held, trade)) return;
            Professions.SetPoints(held, trade, earned);
            // Name the tier just reached when every tier before it has a half, else the last tier earned; prefer its second road when only that one is done
            var shown = just != null && Of(trade).TakeWhile(r => r != just).All(r => Halves(p, r) > 0) ? just : Of(trade).Take(earned).LastOrDefault();
            // When only the second road is done, it is the one named in the notice.
            if (shown != null && shown.Alt != null && !RoadDone(p, shown) && RoadDone(p, shown.Alt)) {
                shown = shown.Alt;
            }
            if (shown != null && Plugin.NotifyDeeds.Value) {
                p.Message(MessageHud.MessageType.Center, String.Format(L.Id("ui.deed.deed-done", "Deed done: {0}"), shown.Shown), 0, null, false);
            }
        }

        /// <summary>
        /// Raises the points of a loaded sheet, trade by trade, to what the deeds have earned.
        /// </summary>
        public static void Reconcile(Player p) {
            // Without a loaded sheet there is nothing to raise.
            var sheet = Progress.Peek(p);
            if (sheet == null) {
                return;
            }
            foreach (var def in Professions.All) {
                foreach (var t in def.Trades) {
                    var earned = Prefix(p, t.Id);
                    // Like Award it only raises points, and it shows no notice; it pays counters
                    // that grew while no sheet was loaded.
                    if (earned > Professions.Stored(sheet, t.Id)) {
                        Professions.SetPoints(sheet, t.Id, earned);
                    }
                }
            }
        }

        public static void TreeFelled(GameObject tree, Character by) {
            // A null tree, or a prefab name that comes back empty, is ignored.
            var name = tree != null ? Utils.GetPrefabName(tree) : "";
            if (string.IsNullOrEmpty(name)) {
                return;
            }
            // Substring tests are case-insensitive and tried in this order, so the first group
            // that matches sets the counter. A name matching none credits nothing.
            string was = Has(name, "Beech", "FirTree", "Pinetree", "Fir1", "Pine") ? "soft" : Has(name, "Birch", "Oak") ? "fine" : Has(name, "SwampTree", "Swamptree") ? "ancient" : Has(name, "Ygga", "Yggdrasil") ? "ygg" : null;
            // Credit goes through DeedCredit.Give with the character who felled the tree.
            if (was != null) DeedCredit.Give(by, "woodcutter", was, 1);
            // The message is built by a lambda, so the string and the count lookup are only made
            // if DebugBus calls it.
            DebugBus.Emit(DebugBus.Channel.Gather, () => was == null ? "свалено: " + name + " - порода не в вехах лесоруба" : $"свалено: {name} -> веха «{was}», всего {Count(Owner, "woodcutter", was)}");
        }

        /// <summary> Ore and rubble prefabs by the miner counter they credit. </summary>
        private static readonly Dictionary<string, string> OreCounter = new Dictionary<string, string>(StringComparer.Ordinal) {
            { "CopperOre", "copper" }, { "TinOre", "copper" }, { "CopperScrap", "copper" }, { "IronScrap", "scrap" }, { "IronOre", "scrap" }, { "SilverOre", "silver" }, { "FlametalOre", "flame" }, { "FlametalOreNew", "flame" },
        };
        /// <summary>
        /// Ranks ore counters from lowest to highest; OreBlock credits the highest ranked ore a
        /// rock drops.
        /// </summary>
        private static readonly string[] OreRank = { "copper", "scrap", "silver", "flame" };
        /// <summary>
        /// Holds the attacker of the hit being handled by Destructible.RPC_Damage, for the Destroy
        /// patch to read, and is null outside that call.
        /// </summary>
        private static Character rubbleBy;

        /// <summary>
        /// Brackets RPC_Damage: the prefix records the attacker, and the Harmony finalizer, which
        /// runs whether or not the method throws, clears it.
        /// </summary>
        [HarmonyPatch(typeof(Destructible), "RPC_Damage")]
        private static class Destructible_RPC_Damage {
            private static void Prefix(HitData hit) {
                rubbleBy = hit?.GetAttacker();
            }

            private static void Finalizer() {
                rubbleBy = null;
            }
        }

        /// <summary>
        /// A broken rock credits the miner from the rubble it spawns, or else from what it drops,
        /// on behalf of the attacker of the hit being handled.
        /// </summary>
        [HarmonyPatch(typeof(Destructible), "Destroy")]
        private static class Destructible_Destroy {
            /// <summary>
            /// Reads rubbleBy, which holds an attacker only when Destroy runs inside a patched
            /// RPC_Damage call; otherwise the credit is given with a null character.
            /// </summary>
            private static void Prefix(Destructible __instance) {
                if (__instance == null) return;
                // Only plain destructibles; trees and characters are counted elsewhere.
                if (__instance.m_destructibleType != DestructibleType.Default) return;
                // A rock that spawns a rubble object is judged by that object alone and never
                // falls through to its drop table, even when the rubble is not an ore.
                if (__instance.m_spawnWhenDestroyed != null) {
                    OreRubble(__instance.m_spawnWhenDestroyed, rubbleBy);
                    return;
                }
                var drop = __instance.GetComponent<DropOnDestroyed>();
                OreBlock(drop != null ? drop.m_dropWhenDestroyed : null, __instance.gameObject, rubbleBy);
            }
        }

        public static void OreRubble(GameObject spawned, Character by) {
            var name = spawned != null ? Utils.GetPrefabName(spawned) : null;
            // Only exact prefab names listed in OreCounter credit the miner, one count per rubble.
            if (name != null && OreCounter.TryGetValue(name, out var counter)) DeedCredit.Give(by, "miner", counter, 1);
        }

        /// <summary> A rock counted by its highest ranked ore drop, or by its own name when it drops no ore </summary>
        public static void OreBlock(DropTable table, GameObject source, Character by) {
            string best = null;
            var rank = -1;
            // A null table is treated as empty, which leads to the name fallback below.
            foreach (var drop in table?.m_drops ?? new List<DropTable.DropData>()) {
                var name = drop.m_item != null ? Utils.GetPrefabName(drop.m_item) : null;
                if (name == null || !OreCounter.TryGetValue(name, out var counter)) {
                    continue;
                }
                var place = Array.IndexOf(OreRank, counter);
                // Example: drops of CopperOre and IronScrap rank copper 0 and scrap 1, so the rock
                // counts as scrap.
                if (place > rank) {
                    rank = place; best = counter;
                }
            }
            // Name fallback for rocks that drop no listed ore, with case-insensitive substring
            // tests in this order. Obsidian is not among them, so IsOreRock can accept a rock this
            // credits nothing for.
            if (best == null && source != null) {
                var name = Utils.GetPrefabName(source);
                best = Has(name, "Copper", "Tin") ? "copper" : Has(name, "MuddyScrap", "IronScrap", "IronOre") ? "scrap" : Has(name, "Silver") ? "silver" : Has(name, "Flametal") ? "flame" : null;
            }
            // One count per rock, whatever the number of drops.
            if (best != null) DeedCredit.Give(by, "miner", best, 1);
        }

        /// <summary>
        /// Accepts a wider set of names than OreBlock's fallback, including Obsidian; an empty or
        /// null name is never an ore rock.
        /// </summary>
        public static bool IsOreRock(string name) {
            return !string.IsNullOrEmpty(name) && (Has(name, "Copper", "Tin") || Has(name, "MuddyScrap", "IronScrap", "IronOre") || Has(name, "Silver") || Has(name, "Flametal") || Has(name, "Obsidian"));
        }

        /// <summary>
        /// True when any part occurs in the name, ignoring case. A null name would throw here, so
        /// callers pass a non-null name.
        /// </summary>
        static bool Has(string name, params string[] parts) { return parts.Any(part => name.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0); }

        public static void Hunted(Character c) {
            // The tamed check comes first, so killing a tamed animal adds no hunt.
            if (c == null || c.IsTamed()) return; // A tamed beast is no kill
            // Matching is on exact prefab names, and Add credits the local player rather than the
            // killer.
            var name = Utils.GetPrefabName(c.gameObject);
            if (name == "Deer" || name == "Boar") {
                Add("hunter", "game", 1);
            } else if (name == "Wolf") {
                Add("hunter", "wolf", 1);
            } else if (name == "Lox") {
                Add("hunter", "lox", 1);
            } else if (name == "Serpent") {
                Add("hunter", "serpent", 1);
            }
        }

        public static void Harvested(GameObject item) {
            // A null item gives an empty name that matches none of the cases below.
            var name = item != null ? Utils.GetPrefabName(item) : "";
            if (name == "Carrot" || name == "Turnip") {
                Add("farmer", "roots", 1);
            } else if (name == "Onion") {
                Add("farmer", "onion", 1);
            } else if (name == "Barley" || name == "Flax") {
                Add("farmer", "grain", 1);
            } else if (name == "MushroomMagecap" || name == "MushroomJotunPuffs") {
                Add("farmer", "mist", 1);
            }
        }

        /// <summary> Adds to a trade's counter, found by counter name or by tier number; false when there is none </summary>
        public static bool Give(Player p, string trade, string what, int amount) {
            // Looks first for any road, main or second, whose Counter equals what. Failing that,
            // what is read as a 1-based tier number: "2" picks the second main road, and a
            // non-number gives -1 and so no rule.
            var rule = Roads(trade).FirstOrDefault(r => r.Counter == what) ?? Of(trade).ElementAtOrDefault(int.TryParse(what, out var n) ? n - 1 : -1);
            if (p?.m_customData == null || rule == null) return false;
            var have = Count(p, trade, rule.Counter);
            // Only the highest count changes, floored at 0. A negative amount can lower it, but
            // points already stored stay, since Award never lowers them.
            p.m_customData[Path(trade, rule.Counter)] = Mathf.Max(0, have + amount).ToString();
            // No tier is passed, so a notice names the last tier of the earned run.
            Award(p, trade);
            return true;
        }

        public static string Report(Player p, string trade) {
            var bits = Of(trade).Select(r =>
            {
                // Shows the highest counts against Counter and Need, which for main roads are the
                // first layered line only.
                var one = $"{r.Shown}: {Count(p, trade, r.Counter)}/{r.Need}";
                if (r.Alt != null) { one += $" | {r.Alt.Shown}: {Count(p, trade, r.Alt.Counter)}/{r.Alt.Need}"; }
                // The halves figure includes halves kept through the KeptFirst and Kept flags.
                return one + $" (половин {Halves(p, r)})";
            });
            return trade + " - " + String.Join("; ", bits.ToArray());
        }

        /// <summary>
        /// Removes every deed record of this character, recomputes its sheet and refreshes the trade screens;
        /// returns a report of the points and talents that are left.
        /// </summary>
        public static string Wipe(Player p) {
            // Returns a Russian message rather than throwing when there is no character or data.
            if (p == null || p.m_customData == null) {
                return "сбрасывать нечего: нет персонажа";
            }
            // Keys are collected into a list first so the dictionary is not changed while it is
            // being enumerated. This also removes the one-time markers, so both keep passes run
            // again afterwards.
            var left = p.m_customData.Keys.Where(k => k.StartsWith(Key)).ToList();
            foreach (var key in left) {
                p.m_customData.Remove(key);
            }
            var sheet = Progress.Peek(p);
            // Points already on the sheet are not reset here; only its stats are recomputed, and
            // the report below shows what is left.
            sheet?.RecomputeStats();
            // Exceptions from the UI refreshes are swallowed so a failed refresh does not stop the
            // wipe or the report.
            try {
                PassiveTree.UI.ProfessionDock.Refresh();
                PassiveTree.UI.ProfessionWindow.Refresh();
                PassiveTree.UI.ProfessionRing.Refresh();
            } catch {
            }
            var keft = new List<string>();
            if (sheet != null) {
                foreach (var def in Professions.All) {
                    foreach (var t in def.Trades) {
                        var pts = Professions.Points(sheet, t.Id);
                        // Each Bits value holds up to two talents in its two low bits; a value of
                        // 3 counts as 2 talents and 2 counts as 1.
                        var talents = Professions.Bits(sheet, t.Id).Values.Sum(b => (b & 1) + (b >> 1 & 1));
                        if (pts > 0 || talents > 0) {
                            keft.Add($"{t.Id}: очков {pts}, талантов {talents}");
                        }
                    }
                }
            }
            // The report names how many records were removed and lists each trade that still has
            // points or talents, or says all are at zero.
            return $"ремёсла сброшены: снято записей {left.Count}" + (keft.Count > 0 ? "; осталось - " + String.Join(", ", keft.ToArray()) : "; всё в нуле");
        }
    }
}
