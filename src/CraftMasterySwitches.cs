using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Configuration;


namespace PassiveTree
{
    /// <summary>Per-variant switchboard for the crafting mastery chain: one
    /// toggle per named option, built from the 'CraftTree' walk. Off removes
    /// the variant: it cannot be chosen, and whoever had chosen it loses its
    /// effect until it is turned back on.</summary>
    public static class CraftMasterySwitches
    {
        /// <summary>
        /// Keyed by option Id, or by Name when Id is empty; several keys can point at one shared
        /// ConfigEntry.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<bool>> byId = new Dictionary<string, ConfigEntry<bool>>();
        /// <summary>
        /// Set before the work in Bind, so a failed bind is not retried in the same session.
        /// </summary>
        private static bool bound;

        private static string Key(NodeOption o)
        {
            // Options without an Id share a switch with any other option of the same name.
            return string.IsNullOrEmpty(o.Id) ? o.Name : o.Id;
        }

        /// <summary>True when the variant is switched off. An option without
        /// a switch is never off.</summary>
        public static bool Off(NodeOption o)
        {
            // A missing or null entry counts as on, so options without a switch are never off.
            return o != null && byId.TryGetValue(Key(o), out var c) && c != null && !c.Value;
        }

        /// <summary>One line of the settings surface. 'Prof' is the profession
        /// key, so entries can be grouped the way the trees are.</summary>
        public sealed class Entry
        {
            public string Prof;
            public NodeOption Option;
            public ConfigEntry<bool> Config;
        }

        private static readonly List<Entry> entries = new List<Entry>();
        /// <summary>
        /// Filled only by Bind; before it has run the list is empty.
        /// </summary>
        public static IReadOnlyList<Entry> All { get { return entries; } }

        public static IEnumerable<string> Professions { get { return Titles.Keys; } }

        // Profession keys and the titles their nodes' names start with.
        private static readonly Dictionary<string, string> Titles = new Dictionary<string, string>
        {
            { "miner", "Miner" }, { "smith", "Smith" }, { "woodcutter", "Lumberjack" },
            { "builder", "Builder" }, { "shipwright", "Shipwright" }, { "hunter", "Hunter" },
            { "armorer", "Tanner" }, { "herder", "Herder" }, { "farmer", "Farmer" },
            { "cook", "Cook" }, { "fisher", "Angler" }, { "forager", "Forager" },
            { "beekeeper", "Beekeeper" }, { "brewer", "Brewer" },
            { "pathfinder", "Wayfarer" }, { "delver", "Delver" }, { "runecarver", "Runecarver" }
        };

        /// <summary>
        /// Compared ignoring case. These cover node name prefixes that differ from the titles in
        /// Titles.
        /// </summary>
        private static readonly Dictionary<string, string> Aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Armorer", "armorer" }, { "Woodcutter", "woodcutter" }, { "Fisher", "fisher" },
            { "Pathfinder", "pathfinder" }, { "Relic seeker", "delver" }, { "Mead brewer", "brewer" }
        };

        /// <summary>
        /// Resolution order: the node's own Prof, then its chunk's Prof, then a title prefix, then
        /// an alias prefix; null when none match.
        /// </summary>
        private static string ProfOf(CraftTree.CNode n)
        {
            if (!string.IsNullOrEmpty(n.Prof)) return n.Prof;
            var c = string.IsNullOrEmpty(n.Chunk) ? null
                : CraftTree.Chunks.FirstOrDefault(x => x.Id == n.Chunk);
            if (!string.IsNullOrEmpty(c?.Prof)) return c.Prof;
            var head = n.Name ?? "";
            foreach (var kv in Titles)
                if (head.StartsWith(kv.Value + " ", StringComparison.OrdinalIgnoreCase)) return kv.Key;
            foreach (var kv in Aliases)
                if (head.StartsWith(kv.Key + " ", StringComparison.OrdinalIgnoreCase)) return kv.Value;
            return null;
        }

        /// <summary>Drops characters a .cfg key cannot hold; apostrophes become
        /// typographic ones.</summary>
        private static string ConfigKey(string s)
        {
            // A null string throws here, so callers must pass a non-null label.
            var b = new StringBuilder(s.Length);
            foreach (var c in s)
            {
                // A straight apostrophe is replaced with a typographic one rather than dropped, so
                // names like "Tracker's Eye" stay readable.
                if (c == '\'') b.Append('’');
                else if ("=\n\t\\\"[]".IndexOf(c) < 0) b.Append(c);
            }
            return b.ToString();
        }

        /// <summary>
        /// Re-evaluated on every enumeration, so each pass in Bind walks the current node set.
        /// </summary>
        private static IEnumerable<CraftTree.CNode> WithOptions()
        {
            return CraftTree.Nodes.Values.Where(n =>
                n.Size == NodeSize.Mastery || n.Options.Count > 0);
        }

        public static void Bind(ConfigFile config)
        {
            if (bound) return;
            bound = true;
            try
            {
                // The tree must be loaded before it is walked; an empty tree binds no switches.
                if (!CraftTree.Loaded) CraftTree.Load();
                int n = 0;
                // Profession of each node with options, and the profession each
                // option name is first seen under.
                var profOf = new Dictionary<string, string>();
                // Only the first profession an option name appears under is kept, so the order of
                // the first pass decides ties.
                var distrib = new Dictionary<string, string>(); // option name -> pool
                foreach (var c in WithOptions())
                {
                    var prof = ProfOf(c);
                    // Nodes whose profession is unknown are left to the second pass.
                    if (prof == null || !Titles.ContainsKey(prof)) continue;
                    profOf[c.Id] = prof;
                    if (CraftTree.SearchNodes.TryGetValue(c.Id, out var g) && g.Options != null)
                        foreach (var o in g.Options)
                            if (o != null && !string.IsNullOrEmpty(o.Name)
                                && !distrib.ContainsKey(o.Name)) distrib[o.Name] = prof;
                }
                // A node without a profession of its own takes the one its
                // first known option name was seen under.
                foreach (var c in WithOptions())
                {
                    // This second pass runs only after the first has filled distrib, so a node
                    // without a profession can take one from an option name seen on any other
                    // node.
                    if (profOf.ContainsKey(c.Id)) continue;
                    if (CraftTree.SearchNodes.TryGetValue(c.Id, out var g) && g.Options != null)
                        foreach (var o in g.Options)
                            if (o != null && o.Name != null && distrib.TryGetValue(o.Name, out var pr))
                            { profOf[c.Id] = pr; break; }
                }
                var byName = new Dictionary<string, ConfigEntry<bool>>();
                // Walking professions in Titles order fixes the order of entries and of the config
                // lines.
                foreach (var prof in Titles.Keys)
                {
                    // One switch per option and profession; options that end up
                    // with the same label share one switch.
                    var seen = new HashSet<string>();
                    foreach (var c in WithOptions().Where(node => profOf.TryGetValue(node.Id, out var p) && p == prof))
                    {
                        if (!CraftTree.SearchNodes.TryGetValue(c.Id, out var rn) || rn.Options == null) continue;
                        foreach (var o in rn.Options)
                        {
                            // Duplicate keys within one profession are skipped; across
                            // professions, the byId check below keeps the first binding.
                            if (o == null || string.IsNullOrEmpty(o.Name) || !seen.Add(Key(o))) continue;
                            if (byId.ContainsKey(Key(o))) continue;
                            // "armorer" gets the label "Armorer" even though its title is
                            // "Tanner". Legacy names are resolved so old and current names land on
                            // one label.
                            var label = ConfigKey((prof == "armorer" ? "Armorer" : Titles[prof]) + ": " + CraftMasteries.LegacyName(o.Name));
                            // A second option with the same label reuses the existing entry and
                            // adds no new entry to All.
                            if (byName.TryGetValue(label, out var same)) { byId[Key(o)] = same; continue; }
                            var wiki = string.IsNullOrEmpty(o.Extra) ? "" : Wiki.Live(o.Extra).Replace("\n", " ") + "\n";
                            // Switches default to on, so a fresh config leaves every option
                            // available.
                            byId[Key(o)] = byName[label] = RuntimeSettings.Bind(config, "9. Profession talents", label, true,
                                new ConfigDescription(wiki + "On: the option can be chosen in the " + Titles[prof]
                                    + " mastery. Off: the server removes it - it cannot be chosen, and whoever already chose it"
                                    + " loses its effect until it is turned back on."));
                            // Count n includes only new config entries, not options that share a
                            // label.
                            entries.Add(new Entry { Prof = prof, Option = o, Config = byName[label] });
                            n++;
                        }
                    }
                }
                // A toggle recomputes the current character's stats.
                foreach (var e in byName.Values)
                    e.SettingChanged += delegate { Progress.Current?.RecomputeStats(); };
                // Errors are logged and swallowed, so a failed bind leaves the switches that were
                // set and every other option on.
                Plugin.Log?.LogInfo($"[Ремёсла] выключателей вариантов мастери: {n}");
            }
            catch (Exception ex) { Plugin.Log?.LogWarning("[Ремёсла] выключатели мастери: " + ex.Message); }
        }
    }
}
