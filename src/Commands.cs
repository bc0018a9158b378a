/*
 * Registers the mod's test and diagnostic console commands and, when a config switch is on, forces
 * the game console to be enabled. Two Harmony postfixes do the work: one overrides the
 * console-enabled check, and the other builds every command on the first InitTerminal call,
 * guarded by a static flag so each command is created only once per process. Each handler reads
 * live state when it runs, such as Progress.Current, Player.m_localPlayer and plugin config
 * entries, so most handlers first bail out with a message when there is no character or tree. All
 * output goes through Say, which echoes each line to the terminal and the Unity log. Shared
 * helpers parse an optional numeric argument, read Pickable and Plant internals by reflection,
 * hand out the companion horn, and audit that what the nodes write reaches the computed stats.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>Console commands for testing without the tree window.</summary>
    public static class Commands
    {
        /// <summary>The console is enabled in the main menu so the mod can be inspected without creating a character.</summary>
        [HarmonyPatch(typeof(Console), "IsConsoleEnabled")]
        private static class Console_IsConsoleEnabled
        {
            /// <summary>
            /// Runs after the game's own check and can only turn the console on. When the config
            /// entry is false, whatever the game decided stands.
            /// </summary>
            private static void Postfix(ref bool __result)
            {
                if (Plugin.ConsoleEnabled.Value) __result = true;
            }
        }

        // Opening a character from the main menu builds the real console AFTER our Start has run,
        // so commands registered there would be lost; re-register once the terminal is up.
        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        private static class Terminal_InitTerminal
        {
            /// <summary>
            /// Static, so it lives for the whole process. Once set, later InitTerminal calls, such
            /// as after going back to the menu and loading another character, create nothing again.
            /// The ConsoleCommand objects below are built and never stored, so their constructor is
            /// what makes them reachable from the console.
            /// </summary>
            static bool done;
            private static void Postfix()
            {
                if (done) return;
                done = true;
                // Args[0] is the command word itself, so fewer than three entries means id and
                // base were not both given. In that case the current ladder is reported; otherwise
                // rung Args[1] is rebuilt from base Args[2].
                new Terminal.ConsoleCommand("pt_bombs", "[id] [base] - bomb ladder: show or rebuild a rung", (Terminal.ConsoleEventArgs a) =>
                {
                    // Report returns one multi-line string. Splitting on '\n' sends each line
                    // through Say separately, so each reaches the console and the log as its own
                    // entry.
                    if (a.Args.Length < 3) { foreach (string l in BombLadder.Report().Split('\n')) Say(a.Context, l); return; }
                    Say(a.Context, BombLadder.Rebuild(a.Args[1], a.Args[2]));
                });
                new Terminal.ConsoleCommand("pt_scent", "[trail|<alpha 0-1>] - forage scent: toggle streaks or set their opacity", (Terminal.ConsoleEventArgs a) =>
                {
                    // Missing argument becomes an empty string. It matches neither "trail" nor a
                    // number, so the command then only prints the current state.
                    string s = a.Args.Length > 1 ? a.Args[1].ToLowerInvariant() : "";
                    // "trail" flips the streaks. Any other word that parses as a number sets
                    // opacity, clamped to 0..1: "1.7" gives 1, "-0.2" gives 0. InvariantCulture
                    // means the decimal separator is always '.', so "0,5" does not parse and
                    // changes nothing. Either way the resulting state is printed.
                    if (s == "trail") PassiveTree.UI.ScentCompass.TrailOn = !PassiveTree.UI.ScentCompass.TrailOn;
                    else if (float.TryParse(s, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out float k))
                        PassiveTree.UI.ScentCompass.StreakAlpha = Mathf.Clamp01(k);
                    // Format "0.##" prints at most two decimals, so an opacity of 0.5 shows as
                    // "0.5" and 1 as "1".
                    Say(a.Context, "scent: trail " + (PassiveTree.UI.ScentCompass.TrailOn ? "on" : "off")
                        + ", opacity " + PassiveTree.UI.ScentCompass.StreakAlpha.ToString("0.##"));
                });
                // With no word, describes the current early bomb and lists the allowed bases.
                // "boom" followed by a name swaps only the explosion. Any other word is taken as
                // the base for a full rebuild.
                new Terminal.ConsoleCommand("pt_bomb", "[base] - early bomb: show or rebuild from another vanilla bomb", (Terminal.ConsoleEventArgs a) =>
                {
                    if (a.Args.Length < 2) { Say(a.Context, "early bomb: PT_BombEmber, look from "
                        + StarterBomb.Source + ", booms like " + StarterBomb.Boom + ", "
                        + "radius 2 m. "
                        + "Available: " + string.Join(", ", StarterBomb.Bases) + "; "
                        + "'pt_bomb boom <name>' changes only the explosion."); return; }
                    // Checked before the general case, so the word "boom" is never passed to
                    // Rebuild as a base name.
                    if (a.Args[1] == "boom")
                    {
                        // "boom" without a third word only lists candidates and changes nothing.
                        if (a.Args.Length < 3) { Say(a.Context, "whose explosion to use? " + string.Join(", ", StarterBomb.Bases)); return; }
                        Say(a.Context, StarterBomb.RebuildBoom(a.Args[2])); return;
                    }
                    // Any first word other than "boom" ends up here, including names StarterBomb
                    // does not know. The message Rebuild returns is printed as is.
                    Say(a.Context, StarterBomb.Rebuild(a.Args[1]));
                });
                // Only the on and off words, each in either of its two spellings, act. Anything
                // else, including no word, prints the current sample line from Perf.
                new Terminal.ConsoleCommand("pt_perf", "[on|off] - how much frame time the mod takes; no word - show the sample", (Terminal.ConsoleEventArgs a) =>
                {
                    string s = a.Args.Length > 1 ? a.Args[1].ToLowerInvariant() : "";
                    // Start only begins sampling; the result is read later by running the command
                    // again with no word.
                    if (s == "on" || s == "вкл") { Perf.Start(); Say(a.Context, "sampling: walk near enemies and type pt_perf"); return; }
                    if (s == "off" || s == "выкл") { Perf.Stop(); Say(a.Context, "sampling stopped"); return; }
                    Say(a.Context, Perf.Line());
                });
                // Needs the plugin's EnemyAilmentHud config entry; when it is null the command
                // changes nothing and says so.
                new Terminal.ConsoleCommand("pt_hud", "[on|off] - custom enemy bar; round statuses are separate in UI settings; no word - toggle", (Terminal.ConsoleEventArgs a) =>
                {
                    if (Plugin.EnemyAilmentHud == null) { Say(a.Context, "this build has no such setting"); return; }
                    // With a word, every value except the two off spellings and "0" means on, so
                    // "yes", "1" or "xyz" all enable it. With no word the current value is
                    // flipped.
                    bool on = a.Args.Length > 1 ? a.Args[1] != "off" && a.Args[1] != "выкл" && a.Args[1] != "0"
                                                : !Plugin.EnemyAilmentHud.Value;
                    Plugin.EnemyAilmentHud.Value = on;
                    if (!on) PassiveTree.UI.AilmentHudBridge.Forget(); // do not leave stale vanilla colour behind
                    Say(a.Context, on ? "ailments above the enemy: as a bar (find someone and hit them)"
                                      : "standard enemy bar; round statuses per UI setting");
                });
                new Terminal.ConsoleCommand("pt_broke", "- what in the mod failed this session and how many times", (Terminal.ConsoleEventArgs a) =>
                {
                    // Guard.Line summarises the failures counted so far in this session; the
                    // command only reads it.
                    Say(a.Context, "failures: " + Guard.Line());
                });
                new Terminal.ConsoleCommand("pt_tracks", "[on|off] - animal tracks within 80 m (tracker), without the node; no word - toggle", (Terminal.ConsoleEventArgs a) =>
                {
                    // Here only "off" and "0" switch off; any other word turns the tracks on and
                    // no word flips the current state. Setting Tracks.Forced does not change
                    // whether the tracker node itself shows tracks.
                    bool on = a.Args.Length > 1 ? (a.Args[1] != "off" && a.Args[1] != "0") : !Tracks.Forced;
                    Tracks.Forced = on;
                    Say(a.Context, on ? "animal tracks: on" : "animal tracks: off (unless you have the tracker node)");
                });
                // Default grant is 10 points. Arg returns false only when a word is present and is
                // not an integer, which prints the usage line instead.
                new Terminal.ConsoleCommand("pt_points", "[n] - grant tree points (10 by default)", (Terminal.ConsoleEventArgs a) =>
                {
                    // With no progress loaded the command returns without printing anything.
                    Progress p = Progress.Current; if (p == null) return;
                    if (!Arg(a, out int v, 10)) { Say(a.Context, "pt_points <number>"); return; }
                    // The parsed number is passed on unchanged, so a negative value such as
                    // "pt_points -5" reaches AddBonusPoints as -5.
                    p.AddBonusPoints(v);
                    Say(a.Context, $"points: {p.AvailablePoints} of {p.TotalPoints}");
                }, isCheat: true);
                // "fix" or "repair" runs Dungeons.Repair and prints only its result. Any other
                // word, or none, shows the cleared counts and point totals instead.
                new Terminal.ConsoleCommand("pt_dungeons", "[fix] - what the world counts as cleared; fix re-files crypts written as places", (Terminal.ConsoleEventArgs a) =>
                {
                    string s = a.Args.Length > 1 ? a.Args[1].ToLowerInvariant() : "";
                    if (s == "fix" || s == "repair") { Say(a.Context, Dungeons.Repair()); return; }
                    Say(a.Context, $"dungeons cleared {Dungeons.Cleared} of {Dungeons.Total}");
                    Say(a.Context, $"  points for dungeons: {Dungeons.PointsForAll} of {Dungeons.PointsCap}");
                    // The inside-dungeon line needs a local player; in the menu the counts still
                    // print but this line is skipped.
                    Player here = Player.m_localPlayer;
                    if (here != null) Say(a.Context,
                        Dungeons.Inside(here.transform.position) ? "  you are inside a dungeon now" : "  you are not in a dungeon now");
                });
                new Terminal.ConsoleCommand("pt_monolith_count", "- how many rune monoliths are actually written in the world", (Terminal.ConsoleEventArgs a) =>
                {
                    // The terminal is handed to MonolithCountNet so the answer can be written back
                    // to the console that asked.
                    MonolithCountNet.Ask(a.Context);
                });
                // Only the host may run it. The first word picks a branch by prefix, checked in
                // this order: clear, guard, reset, count, number. With no word, or a word none of
                // these catch, a single monolith is placed in front of the player.
                new Terminal.ConsoleCommand("pt_monolith", "[number|clear|count|reset|guard N] - place monoliths, remove, recount, make full again, toggle guards", (Terminal.ConsoleEventArgs a) =>
                {
                    Player p = Player.m_localPlayer;
                    if (p == null) { Say(a.Context, "no character"); return; }
                    // Placing, removing and refilling monoliths changes the world, so a client
                    // that is not the server is refused before any branch runs.
                    if (ZNet.instance == null || !ZNet.instance.IsServer())
                    { Say(a.Context, "command available only to the world host"); return; }

                    // Lower-cased so prefix tests are case-insensitive. An empty word matches no
                    // StartsWith test and also fails the Length check of the number branch, so it
                    // reaches manual placement.
                    string word = a.Args.Length > 1 ? a.Args[1].ToLowerInvariant() : "";
                    if (word.StartsWith("cl") || word.StartsWith("у") || word.StartsWith("очис"))
                    {
                        // Clear returns how many were removed; zero gets its own message instead
                        // of "removed: 0".
                        int cleared = MonolithPrefab.Clear();
                        Say(a.Context, cleared > 0 ? $"monoliths removed: {cleared}" : "no monoliths found in the world");
                        return;
                    }

                    if (word.StartsWith("guard") || word.StartsWith("охран") || word.StartsWith("страж") || word.StartsWith("бой"))
                    {
                        // Bare word flips between on (default strength) and off; a number sets it.
                        int now = Plugin.MonolithGuardCount.Value;
                        // A number after the word sets the guard count, clamped to 0..30: "guard
                        // 50" gives 30 and "guard -3" gives 0. A bare or unparsable word toggles
                        // between 0 and 10 based on the value read before the change.
                        if (a.Args.Length > 2 && int.TryParse(a.Args[2], out int want))
                            Plugin.MonolithGuardCount.Value = Mathf.Clamp(want, 0, 30);
                        else Plugin.MonolithGuardCount.Value = now > 0 ? 0 : 10;
                        // Read back after writing so the message and the Drop decision use the
                        // value actually stored.
                        int now2 = Plugin.MonolithGuardCount.Value;
                        // Pulling them back lets the server await a death report from a guard that no
                        // longer exists - once a minute away from home the zone clears ALL watches.
                        if (now2 == 0) MonolithGuards.Drop();
                        Say(a.Context, now2 > 0 ? $"monolith guards: {now2}"
                                                : "no guards: walk up and drain");
                        return;
                    }

                    if (word.StartsWith("reset") || word.StartsWith("обнов") || word.StartsWith("сброс")
                        || word.StartsWith("refill"))
                    {
                        // Refill returns how many drain marks were removed; zero means the local
                        // player had drained nothing.
                        int reloaded = Monoliths.Refill(p);
                        Say(a.Context, reloaded > 0 ? $"monoliths full again and guarded again: marks removed {reloaded}"
                                                    : "nothing to reset: monoliths are untouched");
                        return;
                    }

                    if (word.StartsWith("с") || word.StartsWith("?") || word.StartsWith("count") || word.StartsWith("where"))
                    {
                        // Compares what is actually in the world with Monoliths.InWorld, the count
                        // expected from the seed.
                        int have = MonolithPrefab.CountInWorld();
                        // A negative distance from Nearest means spots cannot be computed yet,
                        // which the next message reports instead of a number.
                        float near = MonolithPrefab.Nearest(p.transform.position, Monoliths.InWorld);
                        Say(a.Context, $"monoliths in the world: {have}, expected by seed {Monoliths.InWorld}");
                        Say(a.Context, near < 0 ? "  spots cannot be counted: world not ready yet"
                                                : $"  nearest spot at {Mathf.RoundToInt(near)} m");
                        Say(a.Context, $"  drained by you: {Monoliths.Count(p)}, points for them {Monoliths.PointsFor(p)}");
                        // Spread returns an empty string when there is nothing to break down, and
                        // then the biome line is left out.
                        string where = MonolithPrefab.Spread(Monoliths.InWorld);
                        if (where.Length > 0) Say(a.Context, "  by biome: " + where);
                        Say(a.Context, $"  at least {Monoliths.Apart} m apart, guards per stone {MonolithGuards.Guards}");
                        return;
                    }

                    // Reached only by words no earlier prefix claimed, so "12" arrives here while
                    // "guard 12" never does.
                    if (word.Length > 0 && int.TryParse(word, out int asked))
                    {
                        // The request is clamped to 1..500: "0" places one and "9999" places 500.
                        int n = Mathf.Clamp(asked, 1, 500);
                        int made;
                        int already;
                        // Place reports separately how many it created and how many spots already
                        // had one.
                        MonolithPrefab.Place(n, out made, out already);
                        // If anything now exists, zone display is switched on and MonolithZones is
                        // told the world changed so its view rebuilds. With nothing at all, zones
                        // are left alone.
                        if (made > 0 || already > 0)
                        {
                            if (Plugin.ShowMonolithZones != null) Plugin.ShowMonolithZones.Value = true;
                            MonolithZones.WorldChanged();
                        }
                        // Computed before the failure check but printed only on success. When
                        // nothing was placed the "world not ready" message replaces it.
                        float near = MonolithPrefab.Nearest(p.transform.position, n);
                        if (made == 0 && already == 0) { Say(a.Context, "could not place: world not ready yet"); return; }
                        Say(a.Context, $"monoliths placed: {made}" + (already > 0 ? $", already there {already}" : "")
                            + $", nearest at {Mathf.RoundToInt(near)} m");
                        return;
                    }

                    // Manual placement right in front of the player: a monolith where the map needs one.
                    GameObject prefab = MonolithPrefab.Register(ZNetScene.instance);
                    // Register supplies the prefab the monolith is built from. A null result ends
                    // the command before anything is spawned.
                    if (prefab == null) { Say(a.Context, "did not find a stone to build the monolith from"); return; }
                    // The spot is 3 m ahead of the player at the player's height.
                    Vector3 spot = p.transform.position + p.transform.forward * 3f;
                    // When ZoneSystem finds solid ground there, the spot is snapped to that
                    // height; otherwise it keeps the player's height and may float or sink.
                    if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(spot, out float h, 1000)) spot.y = h;
                    // LookRotation of the reversed forward turns the stone to face the player.
                    GameObject go = UnityEngine.Object.Instantiate(prefab, spot, Quaternion.LookRotation(-p.transform.forward));
                    ZNetView view = go != null ? go.GetComponent<ZNetView>() : null;
                    // ManualKey is written on the object's ZDO, marking it as placed by hand, but
                    // only when the net view is valid. Without a valid view the stone exists but
                    // carries no mark.
                    if (view != null && view.IsValid()) view.GetZDO().Set(MonolithPrefab.ManualKey, true);
                    if (Plugin.ShowMonolithZones != null) Plugin.ShowMonolithZones.Value = true;
                    MonolithZones.WorldChanged();
                    // Standing on your own monolith reveals the area like any other.
                    MonolithZones.Discover(spot);
                    // KeyAt turns the position into the key the monolith is tracked by, which is
                    // echoed so it can be matched against other reports.
                    Say(a.Context, "monolith placed: " + Monoliths.KeyAt(spot));
                });
                new Terminal.ConsoleCommand("pt_bed", "- mass planting: step, axes and bed cells under the cursor", (Terminal.ConsoleEventArgs a) =>
                {
                    Player p = Player.m_localPlayer;
                    if (p == null) { Say(a.Context, "no character"); return; }
                    // Describe returns several lines, which are printed one by one.
                    foreach (string line in MassPlant.Describe(p).Split('\n')) Say(a.Context, line);
                }, isCheat: true);
                new Terminal.ConsoleCommand("pt_cells", "- which resource stacks are enlarged", (Terminal.ConsoleEventArgs a) =>
                {
                    Player p = Player.m_localPlayer;
                    if (p == null) { Say(a.Context, "no character"); return; }
                    bool any = false;
                    // Only boxes the player has opened are described. The any flag lets a single
                    // fallback line stand in for an empty list.
                    foreach (ResourceCells.Box b in ResourceCells.All)
                        if (ResourceCells.IsOpen(p, b)) { any = true; Say(a.Context, ResourceCells.Describe(b)); }
                    if (!any) Say(a.Context, "no set taken");
                    // SharedItemGuard.Held counts edits to the shared item description that were
                    // held back. The last item name is shown only when that count is above zero.
                    if (SharedItemGuard.Held > 0)
                        Say(a.Context, $"foreign edits of the shared description held back: {SharedItemGuard.Held} "
                            + "(last - '" + SharedItemGuard.LastName + "')");
                }, isCheat: true);
                new Terminal.ConsoleCommand("pt_monolith_seen", "- count all monolith areas as seen once (to check the map)", (Terminal.ConsoleEventArgs a) =>
                {
                    // SeeAll returns how many areas were newly marked. Zero covers both "already
                    // all seen" and "stone list not received yet", and the message cannot tell
                    // them apart.
                    int added = MonolithZones.SeeAll();
                    Say(a.Context, added > 0 ? $"areas revealed: +{added}" : "no new areas: either all are marked already or the world has not sent the stone list yet");
                }, isCheat: true);
                new Terminal.ConsoleCommand("pt_armor", "- armour by parts: items, tree bonus, percent, total in combat", (Terminal.ConsoleEventArgs a) =>
                {
                    Player p = Player.m_localPlayer; if (p == null) { Say(a.Context, "no character"); return; }
                    // Needs computed stats; a character without them gets a message rather than a
                    // report of zeros.
                    var set = Progress.Current?.Stats; if (set == null) { Say(a.Context, "tree not computed yet"); return; }
                    // Total body armour as the game currently reports it, with the tree's bonuses
                    // already inside.
                    float total = p.GetBodyArmor();
                    // Flat is added to the item armour and pct is a fraction, so 0.2 means +20%.
                    float flat = set.Get(Stat.ArmorFlat), pct = set.Get(Stat.ArmorPct);
                    float mul  = set.MulOf(Stat.ArmorPct);
                    // What the items alone give: undo our percent the way the game applied it, the
                    // multiplier after it receives the unchanged value. It is read from the multiplier,
                    // not from the resulting sum - the sum also contains the balance-mod layer that
                    // users scale up to a few hundred percent.
                    float items = mul > 0f && 1f + pct > 0f ? total / (1f + pct) / mul - flat
                                                            : total - flat;
                    // A copy of the total is passed through the status-effect armour mods once
                    // more. If that raises it by more than 0.01, those bonuses would be applied on
                    // top of an already-final value.
                    float once = total;
                    p.GetSEMan()?.ApplyArmorMods(ref once);
                    Say(a.Context, $"total the game will meet a hit with: {total:0.##}");
                    Say(a.Context, $"of which items: {items:0.##}; tree: +{flat:0.##} flat, {pct * 100f:0.#}% to base, multipliers x{mul:0.###}");
                    // Rebuilds the total from the recovered parts as a cross-check. With the
                    // numbers above, (30 + 10) × 1.2 × 1.25 = 60, matching the total.
                    Say(a.Context, $"check: (items + tree) x percents = {(items + flat) * (1f + pct) * mul:0.##}");
                    if (once > total + 0.01f)
                        Say(a.Context, $"WARNING: status bonuses apply a second time - gives {once:0.##} instead of {total:0.##}");
                    else Say(a.Context, "no double addition: the game applies tree bonuses exactly once");
                }, isCheat: true);
                new Terminal.ConsoleCommand("pt_stat", "<stat name> - how much is written on allocated nodes and how much actually came out", (Terminal.ConsoleEventArgs a) =>
                {
                    // Compares, for one stat, the plain sum of values written on allocated nodes
                    // with what the node pipeline produces and with the character's final value.
                    Progress p = Progress.Current; if (p == null) { Say(a.Context, "no character"); return; }
                    // Guards against a null Args array as well as a missing word. An empty name
                    // then sends the command to the full audit.
                    string name = a.Args != null && a.Args.Length > 1 ? a.Args[1] : "";
                    // No stat named: check every stat at once.
                    if (name.Length == 0) { AuditAll(a.Context); return; }
                    // ParseStat resolves the typed name to a Stat and rejects unknown names before
                    // any work is done.
                    if (!Attrs.ParseStat(name, out Stat key)) { Say(a.Context, "unknown stat: " + name); return; }
                    // written sums plain lines only. plain counts those lines and aside counts
                    // lines whose value cannot simply be added.
                    float written = 0f; int plain = 0, aside = 0;
                    // A fresh set that shares only the character's situational state. Nodes are
                    // applied to it alone, so gear, crafts and derived attributes cannot enter the
                    // "nodes give" number.
                    StatSet sink = new StatSet { Situational = p.Stats.Situational };
                    // One set shared across every AddNodeStats call in the loop, so each call sees
                    // what earlier calls recorded.
                    HashSet<string> done = new HashSet<string>();
                    foreach (string id in p.Allocated)
                    {
                        // Unknown ids and nodes marked broken are skipped here exactly as in
                        // AuditAll, so both commands judge the same set of nodes.
                        if (!Tree.Nodes.TryGetValue(id, out Node n) || n.Broken) continue;
                        // The chosen mastery option for this node; values outside the option
                        // list's range mean no option is applied.
                        int choice = p.ChoiceOf(id);
                        // Local function that updates written, plain and aside for every mod
                        // matching the requested stat.
                        void Take(List<Mod> mods)
                        {
                            if (mods == null) return;
                            foreach (Mod m in mods)
                            {
                                // Both keys are canonicalised first, so aliases of the same stat
                                // are counted together.
                                if (Attrs.Canon(m.Key) != Attrs.Canon(key)) continue;
                                // Lines with a slot, a condition, a source subject or a More
                                // multiplier change the result in ways a plain sum does not
                                // capture. They are only counted, not added.
                                if (m.AnyOver || m.AnyCond || m.From != AffixSource.None || m.More) aside++;
                                else { written += m.Value; plain++; }
                            }
                        }
                        Take(n.Mods);
                        // Option mods are taken only for a mastery whose choice falls inside the
                        // option list and whose chosen option is not broken. A choice of -1 skips
                        // them.
                        if (n.IsMastery && n.Options != null && choice >= 0 && choice < n.Options.Count
                            && !n.Options[choice].Broken) Take(n.Options[choice].Mods);
                        // The same node is also applied through the real stat pipeline into sink,
                        // giving the "nodes give" figure.
                        Progress.AddNodeStats(sink, n, choice, done, 0f, false);
                    }
                    Say(a.Context, $"{key}: written on nodes {written:0.###} ({plain} lines, {aside} more with a slot or condition)");
                    Say(a.Context, $"nodes give {sink.Get(key):0.###}; character has {p.Stats.Get(key):0.###}");
                    // Reading guide for the three numbers printed above.
                    Say(a.Context, "the difference between 'nodes give' and 'character has' is crafts and derived values from strength/dexterity/spirit; the difference between 'written' and 'nodes give' is our bug");
                }, isCheat: true);
                new Terminal.ConsoleCommand("pt_level", "[n] - raise character level by n (1 by default)", (Terminal.ConsoleEventArgs a) =>
                {
                    Progress p = Progress.Current; if (p == null) return;
                    // Default is one level; a non-numeric word prints usage instead.
                    if (!Arg(a, out int v, 1)) { Say(a.Context, "pt_level <number>"); return; }
                    // Walk level by level: a jump of several levels would otherwise lose the overflow.
                    for (int k = 0; k < v; k++) p.AddXp(p.XpToNext, null, false);
                    Say(a.Context, $"level {p.Level}, points {p.AvailablePoints} of {p.TotalPoints}");
                }, isCheat: true);
                new Terminal.ConsoleCommand("pt_craft_level", "[n] - raise craft level by n (1 by default)", (Terminal.ConsoleEventArgs a) =>
                {
                    // Works on the craft progression hanging off Progress.Current; with no
                    // character it returns without a message.
                    CraftProgress p = Progress.Current?.Craft; if (p == null) return;
                    if (!Arg(a, out int v, 1)) { Say(a.Context, "pt_craft_level <number>"); return; }
                    // Xp is filled to the threshold and a token 0.0001 is added through AddXp, so
                    // each level change goes through AddXp rather than a direct write.
                    for (int k = 0; k < v; k++) { p.Xp = p.XpToNext; p.AddXp(0.0001f, null, null); } // walk levels like the character
                    Say(a.Context, $"craft level {p.Level}, craft points {p.Available} of {p.Points}");
                }, isCheat: true);
                new Terminal.ConsoleCommand("pt_craft_respec", "- refund all craft tree points", (Terminal.ConsoleEventArgs a) =>
                {
                    CraftProgress p = Progress.Current?.Craft; if (p == null) return;
                    // Respec refunds every spent craft point; the message shows the resulting
                    // available count.
                    p.Respec(); Say(a.Context, $"craft tree reset, points {p.Available}");
                }, isCheat: true);
                new Terminal.ConsoleCommand("pt_task_why", "[on|off] - write to the log why profession tasks do or do not count each action", (Terminal.ConsoleEventArgs a) =>
                {
                    string v = a.Args.Length > 1 ? a.Args[1].ToLowerInvariant() : "";
                    // Only the on words set true, and no word toggles. Every other word sets
                    // false, so "pt_task_why yes" switches tracing off.
                    CraftWorkRuntime.Why = v == "on" || v == "вкл" || (v.Length == 0 && !CraftWorkRuntime.Why);
                    Say(a.Context, CraftWorkRuntime.Why
                        ? "quest tracing on: do the action and send BepInEx/LogOutput.log (lines [Quest])"
                        : "quest tracing off");
                });
                new Terminal.ConsoleCommand("pt_craft_info", "- craft level, points, taken nodes and masteries", (Terminal.ConsoleEventArgs a) =>
                {
                    // Prints level, xp, points and spent points, then the chosen mastery option
                    // for every taken craft node.
                    CraftProgress p = Progress.Current?.Craft; if (p == null) return;
                    // Xp values use format "0", so 123.6 prints as "124".
                    var sb = new System.Text.StringBuilder(
                        $"craft: level {p.Level}, xp {p.Xp:0}/{p.XpToNext:0}, points {p.Available} of {p.Points}, spent {p.Spent}; tree: {CraftTree.Source}, nodes {CraftTree.Nodes.Count}");
                    foreach (string id in p.Taken)
                    {
                        int ch = p.ChoiceOf(id);
                        // Only taken nodes with a chosen option found in CraftTree.SearchNodes get
                        // a line. Plain taken nodes are not listed.
                        if (ch >= 0 && CraftTree.SearchNodes.TryGetValue(id, out Node n))
                            sb.Append("\n  " + id + ": mastery " + n.Options[ch].Name);
                    }
                    // The whole report goes out as one multi-line string in a single Say.
                    Say(a.Context, sb.ToString());
                });
                new Terminal.ConsoleCommand("pt_xp", "[n] - add experience", (Terminal.ConsoleEventArgs a) =>
                {
                    Progress p = Progress.Current; if (p == null) return;
                    // Default is 100 experience.
                    if (!Arg(a, out int v, 100)) { Say(a.Context, "pt_xp <number>"); return; }
                    // Unlike pt_level, the amount goes in as one call, so level changes are left
                    // to AddXp itself.
                    p.AddXp(v, "консоль", true);
                    Say(a.Context, $"level {p.Level}, {p.Xp:0} / {p.XpToNext:0}");
                }, isCheat: true);
                new Terminal.ConsoleCommand("pt_reset", "respec the tree for free", (Terminal.ConsoleEventArgs a) =>
                {
                    Progress p = Progress.Current; if (p == null) return;
                    // Resets allocations without charging the usual respec cost; the message shows
                    // points after the reset.
                    p.ResetTreeFree();
                    Say(a.Context, $"tree reset, points {p.AvailablePoints} of {p.TotalPoints}");
                }, isCheat: true);
                new Terminal.ConsoleCommand("pt_resetall", "fully reset this character's Path of Selnotix progress", (Terminal.ConsoleEventArgs a) =>
                {
                    Progress p = Progress.Current; if (p == null) return;
                    // ResetAll returns its own summary text, which is printed as is.
                    Say(a.Context, p.ResetAll());
                }, isCheat: true);
                new Terminal.ConsoleCommand("pt_free", "allow taking any node without a path to it", (Terminal.ConsoleEventArgs a) =>
                {
                    // A static switch on Progress, so it stays in effect for every later
                    // allocation until toggled again.
                    Progress.FreeAllocation = !Progress.FreeAllocation;
                    Say(a.Context, "free allocation: " + (Progress.FreeAllocation ? "on" : "off"));
                }, isCheat: true);
                new Terminal.ConsoleCommand("pt_dev", "[on|off] - take the author's test settings and numbers from the dev shelf", (Terminal.ConsoleEventArgs a) =>
                {
                    string v = a.Args.Length > 1 ? a.Args[1].ToLowerInvariant() : "";
                    // The on words force true and the off words force false. Any other word, or
                    // none, flips WebConfig.Dev, so "pt_dev xyz" acts like the bare command.
                    bool on = v == "on" || v == "вкл" || (v != "off" && v != "выкл" && !WebConfig.Dev);
                    // SetDev applies the switch; the status lines below report what followed from
                    // it.
                    WebConfig.SetDev(on);
                    Say(a.Context, on ? "dev mode on: settings, numbers and tree come from /dev/. Players keep the published ones."
                        : "dev mode off: published data for everyone again.");
                    Say(a.Context, on ? "dev build in place, the real one set aside; extra points from config count in both" : "real build is back, dev build set aside until next time");
                    Say(a.Context, "check started, see log lines [Web config] and [Tree values]");
                    // Report the actual status, not just the switch.
                    string line = RemoteStatus.Line();
                    // RemoteStatus.Line is used only to detect an empty status. When it has
                    // content, the Plain form is what gets printed.
                    Say(a.Context, line.Length > 0 ? RemoteStatus.Plain() : "status line is empty (dev off?)");
                }, isCheat: true);
                new Terminal.ConsoleCommand("pt_empty", "[on|off] - show or hide tree nodes that grant nothing yet", (Terminal.ConsoleEventArgs a) =>
                {
                    string v = a.Args.Length > 1 ? a.Args[1].ToLowerInvariant() : "";
                    // Same word rule as pt_dev: explicit on or off wins, anything else toggles
                    // ShowEmptyNodes.
                    bool on = v == "on" || v == "вкл" || (v != "off" && v != "выкл" && !Plugin.ShowEmptyNodes.Value);
                    Plugin.ShowEmptyNodes.Value = on;
                    Say(a.Context, on ? "empty nodes shown" : "empty nodes hidden");
                });
                new Terminal.ConsoleCommand("pt_dedication", "<id> [on|off] - test a dedication operator: link-warden-memory, link-warden-many, link-warden-third, link-warden-circle", (Terminal.ConsoleEventArgs a) =>
                {
                    // With no id, lists only the known dedications that are currently enabled.
                    if (a.Args.Length < 2) { Say(a.Context, "on: " + string.Join(", ", System.Linq.Enumerable.Where(Dedications.Known, Dedications.Has))); return; }
                    string d = a.Args[1];
                    // A third word turns the dedication on only when it is exactly "on",
                    // case-sensitive; any other word turns it off. No third word flips it.
                    bool on = a.Args.Length > 2 ? a.Args[2] == "on" : !Dedications.Has(d);
                    Dedications.Set(d, on);
                    Say(a.Context, d + (on ? " on" : " off"));
                }, isCheat: true);
                new Terminal.ConsoleCommand("pt_aura", "test [on|off] - start or stop the test aura (eitr reservation operator)", (Terminal.ConsoleEventArgs a) =>
                {
                    // Makes sure the "test" aura exists before it is queried or started.
                    Auras.EnsureTest();
                    // Only the third word is read; the word after the command is not checked. "on"
                    // starts the aura, any other third word stops it, and no third word toggles.
                    bool on = a.Args.Length > 2 ? a.Args[2] == "on" : !Auras.IsActive("test");
                    if (!on) { Auras.Stop("test"); Say(a.Context, "test aura off"); return; }
                    // Start returns false with a reason in e, which is printed. On success the
                    // reserved share is shown as a whole percent, e.g. 0.25 becomes 25%.
                    Say(a.Context, Auras.Start("test", out string e) ? "test aura on, reserved " + Mathf.RoundToInt(Auras.Reserved * 100f) + "%" : e);
                }, isCheat: true);
                new Terminal.ConsoleCommand("pt_companion", "[creature=Wolf] - spawn a tamed creature in front of you and give the companion horn", (Terminal.ConsoleEventArgs a) =>
                {
                    Player p = Player.m_localPlayer;
                    if (p == null) { Say(a.Context, "no character"); return; }
                    string name = a.Args.Length > 1 ? a.Args[1] : "Wolf";
                    // The argument is looked up as an exact prefab name; without one "Wolf" is
                    // used.
                    GameObject prefab = ZNetScene.instance?.GetPrefab(name);
                    // Only prefabs carrying a Character component qualify, so item or building
                    // prefab names are rejected.
                    if (prefab == null || prefab.GetComponent<Character>() == null) { Say(a.Context, "no creature named " + name); return; }
                    // Spawned 3 m ahead and 0.5 m up so it does not start inside the ground,
                    // turned to face the player.
                    GameObject go = UnityEngine.Object.Instantiate(prefab,
                        p.transform.position + p.transform.forward * 3f + Vector3.up * 0.5f,
                        Quaternion.LookRotation(-p.transform.forward));
                    Tameable tame = go.GetComponent<Tameable>();
                    // A creature without Tameable is still spawned, just untamed.
                    if (tame == null) Say(a.Context, name + " cannot be tamed - spawned untamed");
                    else tame.Tame();
                    // The horn is offered whether or not the creature could be tamed.
                    GiveHorn(p, a.Context);
                    // We tame the command-made spawn ourselves: the point is to command and test it,
                    // and real taming paths (whistle, feeding) are a seam away.
                    Character body = go.GetComponent<Character>();
                    // Only tamed creatures become companions. They are registered under their
                    // localised display name.
                    if (tame != null && body != null) Companions.MakeCompanion(body, Localization.instance.Localize(body.m_name));
                    Say(a.Context, name + (tame != null
                        ? " spawned tamed and made your companion." : " spawned."));
                }, isCheat: true, optionsFetcher: () => new List<string> { "Wolf", "Boar", "Lox", "Hen", "Asksvin" });
                new Terminal.ConsoleCommand("pt_give", "<Stat[=value][@Chip,Chip][>Event]> ... | clear - grant tree rows for testing (not saved)", (Terminal.ConsoleEventArgs a) =>
                {
                    // With no arguments, lists what is currently granted as key=value, plus @chips
                    // when set.
                    if (a.Args.Length < 2)
                    {
                        Say(a.Context, Progress.DevAffixes.Count == 0 ? "nothing granted"
                            : "granted: " + string.Join("; ", System.Linq.Enumerable.Select(Progress.DevAffixes,
                                m => m.Key + "=" + m.Value + (m.Overs != null ? "@" + string.Join(",", m.Overs) : ""))));
                        return;
                    }
                    if (a.Args[1] == "clear")
                    {
                        // After clearing, DevAffixesChanged is called so whatever depends on the
                        // granted list sees it empty.
                        Progress.DevAffixes.Clear(); Progress.DevAffixesChanged(); Say(a.Context, "cleared"); return;
                    }
                    // Each word after the command is an independent grant; a bad word is reported
                    // and the rest are still processed.
                    for (int i = 1; i < a.Args.Length; i++)
                    {
                        string arg = a.Args[i]; string overs = null; float value = 1f;
                        string when = null;
                        // Parts are cut from the right: first ">event", then "@chips", then
                        // "=value". For "DamagePct=0.2@Melee>X" this gives event "X", chips
                        // "Melee", value 0.2 and stat "DamagePct". Separators only count past
                        // position 0.
                        int w = arg.IndexOf('>');
                        if (w > 0) { when = arg.Substring(w + 1); arg = arg.Substring(0, w); }
                        int at = arg.IndexOf('@');
                        if (at > 0) { overs = arg.Substring(at + 1); arg = arg.Substring(0, at); }
                        int eq = arg.IndexOf('=');
                        // Without "=" the value is 1. If "=" is present but the number does not
                        // parse, float.TryParse leaves value at 0, so "Stat=abc" grants 0.
                        if (eq > 0) { float.TryParse(arg.Substring(eq + 1), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value); arg = arg.Substring(0, eq); }
                        if (!Attrs.ParseStat(arg, out Stat key))
                        {
                            Say(a.Context, "unknown stat: " + arg);
                            continue;
                        }
                        var mod = new Mod(key, value);
                        // Each chip is matched case-insensitively against Subject. Unknown chips
                        // are reported and dropped, and if none survive Overs stays unset.
                        if (overs != null)
                        {
                            var names = new List<Subject>();
                            foreach (string raw in overs.Split(','))
                                if (System.Enum.TryParse(raw.Trim(), true, out Subject s)) names.Add(s); else Say(a.Context, "unknown chip: " + raw);
                            if (names.Count > 0) mod.Overs = names.ToArray();
                        }
                        if (when != null)
                        {
                            // A recognised event becomes the mod's only gate; an unknown event is
                            // reported and the mod is granted without a gate.
                            if (System.Enum.TryParse(when, true, out Trigger ev)) mod.Gates = new[] { Gate.On(ev) };
                            else Say(a.Context, "unknown event: " + when);
                        }
                        Progress.DevAffixes.Add(mod);
                        // The echo repeats the typed chip text, including any chips just reported
                        // as unknown.
                        Say(a.Context, "granted " + key + "=" + value + (mod.Overs != null ? "@" + overs : ""));
                    }
                    // Called once after all words, so dependents recompute once per command rather
                    // than once per grant.
                    Progress.DevAffixesChanged();
                }, isCheat: true, optionsFetcher: () => new List<string>(System.Enum.GetNames(typeof(Stat))));
                new Terminal.ConsoleCommand("pt_companion_info", "who is saved as your companion and why it is (not) on the map", (Terminal.ConsoleEventArgs a) =>
                    Say(a.Context, Companions.Info()));
                new Terminal.ConsoleCommand("pt_horn", "give the companion horn", (Terminal.ConsoleEventArgs a) =>
                {
                    Player p = Player.m_localPlayer;
                    if (p == null) { Say(a.Context, "no character"); return; }
                    // GiveHorn does its own duplicate and space checks.
                    GiveHorn(p, a.Context);
                }, isCheat: true);
                new Terminal.ConsoleCommand("pt_path", "[reset | dreng | skitalets | koldun | ratnik | trickster | warden] - show, reset or set your path", (Terminal.ConsoleEventArgs a) =>
                {
                    // With no word, shows the chosen path's key and display name, or that none is
                    // chosen.
                    if (a.Length < 2) { var cur = TreePaths.Chosen; Say(a.Context, cur != null ? "path: " + cur.Key + " (" + cur.Shown + ")" : "no path chosen"); return; }
                    // After reset or a change the tree window, if it exists, is refreshed so it
                    // shows the new path at once.
                    if (a[1] == "reset") { TreePaths.Reset(); TreeWindow.Instance?.Refresh(); Say(a.Context, "path reset - open the tree to choose"); return; }
                    // Find turns the typed word into a path definition; null means the word is not
                    // a known path.
                    var def = TreePaths.Find(a[1]); if (def == null) { Say(a.Context, "unknown path " + a[1]); return; }
                    TreePaths.Choose(def); TreeWindow.Instance?.Refresh(); Say(a.Context, "path: " + def.Shown);
                }, isCheat: true, optionsFetcher: () => new List<string> { "reset", "dreng", "skitalets", "koldun", "ratnik", "trickster", "warden" });
                new Terminal.ConsoleCommand("pt_aftershock", "[chance 0-1] - add to the aftershock chance of your slams for testing (1 - every slam; no number - off)", (Terminal.ConsoleEventArgs a) =>
                {
                    // An unparsable or missing number sets 0, which turns the test bonus off.
                    // Values are clamped to 0..1, so "2" means every slam.
                    Aftershock.TestChance = a.Length > 1 && float.TryParse(a[1], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out float v) ? Mathf.Clamp01(v) : 0f;
                    Say(a.Context, "aftershock test chance: +" + Mathf.RoundToInt(Aftershock.TestChance * 100f) + "%");
                }, isCheat: true);
                new Terminal.ConsoleCommand("pt_char_build", "<build|list> [power 1-5] [path] - wipe bag and gear, give the build's weapons, armour, skills and food, grow the tree for it; 5 - maximum", (Terminal.ConsoleEventArgs a) =>
                {
                    Player p = Player.m_localPlayer; if (p == null) return;
                    // A missing or unknown build name prints the available build keys with titles
                    // and the path keys instead of applying anything.
                    CharBuilds.Def def = a.Length > 1 ? CharBuilds.Find(a[1]) : null;
                    if (def == null) { Say(a.Context, "builds: " + string.Join(", ", System.Linq.Enumerable.Select(CharBuilds.All, x => x.Key + " (" + x.Title + ")")) + "; paths: " + string.Join(", ", System.Linq.Enumerable.Select(TreePaths.All, x => x.Key))); return; }
                    // Power defaults to 5 when absent or unparsable. It is passed to Apply without
                    // clamping here.
                    int power = a.Length > 2 && int.TryParse(a[2], out int v) ? v : 5;
                    // The optional fourth word is passed to Apply as the path.
                    Say(a.Context, CharBuilds.Apply(p, def, power, a.Length > 3 ? a[3] : null));
                }, isCheat: true, optionsFetcher: () => System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(CharBuilds.All, x => x.Key)));
                new Terminal.ConsoleCommand("pt_altar", "place an offering table (path renouncing) in front of you", (Terminal.ConsoleEventArgs a) =>
                {
                    Player p = Player.m_localPlayer;
                    // The offering table is looked up by its prefab name; it may be absent if that
                    // prefab is not registered.
                    GameObject prefab = ZNetScene.instance?.GetPrefab("pov_path_altar");
                    // A missing character and a missing prefab share the same message.
                    if (p == null || prefab == null) { Say(a.Context, "no offering table prefab"); return; }
                    // Placed 2.5 m ahead at the player's height and turned to face the player,
                    // with no ground snapping.
                    Vector3 at = p.transform.position + p.transform.forward * 2.5f;
                    UnityEngine.Object.Instantiate(prefab, at, Quaternion.LookRotation(-p.transform.forward));
                    Say(a.Context, "offering table placed");
                }, isCheat: true);
                // Snapshot returns the counts, which are printed and logged through Say.
                new Terminal.ConsoleCommand("pt_leak", "count game objects by type into the log; run twice a minute apart to see what grows", (Terminal.ConsoleEventArgs a) => Say(a.Context, LeakProbe.Snapshot()));
                new Terminal.ConsoleCommand("pt_frames", "[deep] - long frames (over 120 ms) in the last minutes: how many, how many had a garbage collection, heap, our slowest steps (t1401); deep - time every hook of the mod for 90 s (stalls the game for a few seconds)",
                    a => Say(a.Context, a.Length > 1 && a[1] == "deep" ? FrameSpikes.StartDeep() : FrameSpikes.Line()));
                new Terminal.ConsoleCommand("pt_dummy", "[creature=Draugr | clear] - immortal training dummy in front of you: no AI, heals after 2 s, damage readout overhead", (Terminal.ConsoleEventArgs a) =>
                {
                    // "clear" removes all dummies and prints how many went; any other word is
                    // taken as the creature to spawn.
                    if (a.Length > 1 && a[1] == "clear") { Say(a.Context, "dummies removed: " + Dummy.Clear()); return; }
                    Say(a.Context, Dummy.Spawn(a.Length > 1 ? a[1] : "Draugr"));
                }, isCheat: true);
                new Terminal.ConsoleCommand("pt_links", "show your links and the links on you", (Terminal.ConsoleEventArgs a) =>
                {
                    // Links the local player holds on others, with the time left in seconds as
                    // Until minus Time.time.
                    foreach (AllyLinks.Bond b in AllyLinks.Bonds)
                    {
                        Character t = b.Body;
                        // When the linked body is not loaded, the raw target id is printed instead
                        // of a name.
                        Say(a.Context, (t != null ? t.GetHoverName() : b.Target.ToString())
                            + (b.Staff ? " staff" : "") + (b.Circle ? " circle" : "")
                            + $" until {b.Until - Time.time:0.0}s");
                    }
                    // Each pair is a player who linked the local player and what that link gives.
                    // The P0 formats print fractions as whole percents.
                    foreach (var pair in AllyLinks.DonorsOf(Player.m_localPlayer))
                    {
                        var p = pair.Item1; var pk = pair.Item2;
                        Say(a.Context, $"linked by {p.GetPlayerName()}: damage {pk.DamageShare:P0}, speed +{pk.SpeedGift:P0} x{pk.SpeedMore:0.##}, comfort {pk.ComfortGift}");
                    }
                });
                new Terminal.ConsoleCommand("pt_diag", "how many objects the mod keeps", (Terminal.ConsoleEventArgs a) =>
                {
                    // Four independent reports; the tree window line is replaced by a note when
                    // the window has never been built.
                    Say(a.Context, Registry.Report());
                    Say(a.Context, RuntimeDiagnostics.Report());
                    Say(a.Context, TreeWindow.Instance != null ? TreeWindow.Instance.Diag() : "tree window not built");
                    Say(a.Context, MemoryWatch.Line()); // where the memory went, in MB
                }, isCheat: true);
                new Terminal.ConsoleCommand("pt_alloc", "for one minute, measure which of the mod's hooks allocate memory (result in the log)", (Terminal.ConsoleEventArgs a) =>
                    Say(a.Context, AllocWatch.Start(true) ? "measuring for 60 s - the top allocators go to the log" : "a measurement is already running"), isCheat: true);
                new Terminal.ConsoleCommand("pt_pick", "inspect the nearest bush: what it counts as and who is paid for it", (Terminal.ConsoleEventArgs a) =>
                {
                    Player p = Player.m_localPlayer;
                    StatSet set = Progress.Current?.Stats;
                    if (p == null || set == null) { Say(a.Context, "no character"); return; }
                    Pickable best = null; float bestD = float.MaxValue;
                    // Registry.Live fills a fresh list with the pickables it tracks. The nearest
                    // is found by squared distance, and a square root is taken only once, for
                    // display.
                    foreach (Pickable pk in Registry.Live(Registry.Pickables, new List<Pickable>()))
                    {
                        float d = (pk.transform.position - p.transform.position).sqrMagnitude;
                        if (d < bestD) { bestD = d; best = pk; }
                    }
                    // Nothing tracked means no report, not a search of the scene.
                    if (best == null) { Say(a.Context, "nothing gatherable nearby"); return; }
                    string item = best.m_itemPrefab != null ? Utils.GetPrefabName(best.m_itemPrefab) : "?";
                    // Three independent checks: whether a player sowed it, whether its item counts
                    // as a ground resource, and whether it counts as forage.
                    bool planted = Farming.WasSown(best), harvest = Gathering.IsGroundResourcePublic(best.m_itemPrefab),
                         forage = Gathering.IsForagePublic(best.m_itemPrefab);
                    Say(a.Context, $"{Utils.GetPrefabName(best.gameObject)} -> {item}, at {Mathf.Sqrt(bestD):0.#} m");
                    Say(a.Context, "  berry/mushroom/flower: " + (forage ? "yes" : "no")
                        + ", ground resource: " + (harvest ? "yes" : "no")
                        + ", planted by player: " + (planted ? "yes" : "no"));
                    // Ground resource is checked before forage, so an item counted as both shows
                    // only the pickup chance.
                    if (harvest) Say(a.Context, $"  resource pickup: {set.Get(Stat.ExtraChance, Subjects.Of(Subject.Pickup).Slotted()):0.###}");
                    else if (forage) Say(a.Context, $"  foraging: {set.Get(Stat.ExtraChance, Subjects.Of(Subject.Forage).Slotted()):0.###}");
                    else Say(a.Context, "  neither - no extra drops from it");
                    // The crop chance applies only to player-sown plants; wild ones get the
                    // refusal line.
                    Say(a.Context, planted ? $"  harvest (for planted): {set.Get(Stat.ExtraChance, Subjects.Of(Subject.Crop).Slotted()):0.###}"
                                           : "  harvest does not pay: this grew on its own");
                }, isCheat: true);
                new Terminal.ConsoleCommand("pt_chests", "which chests count for crafting", (Terminal.ConsoleEventArgs a) =>
                {
                    Player p = Player.m_localPlayer; if (p == null) { Say(a.Context, "no character"); return; }
                    foreach (string l in Conveniences.ChestReport(p.transform.position).Split('\n')) Say(a.Context, l);
                }, isCheat: true);
                new Terminal.ConsoleCommand("pt_weapon", "what the game thinks is in your hand", (Terminal.ConsoleEventArgs a) =>
                {
                    // Null-conditionals make a missing player and an empty hand both land in the
                    // "nothing in hand" branch.
                    ItemDrop.ItemData w = Player.m_localPlayer?.GetCurrentWeapon();
                    if (w?.m_shared == null) { Say(a.Context, "nothing in hand"); return; }
                    // The tree's view of the weapon: kind, groups and combat category, which can
                    // differ from the game's item type.
                    WeaponProfile prof = WeaponAffixes.For(w);
                    Say(a.Context, $"{w.m_shared.m_name}: type {w.m_shared.m_itemType}, skill {w.m_shared.m_skillType}");
                    Say(a.Context, $"  tree kind: {prof.Kind}, groups: {prof.Groups}, category: {prof.Combat}");
                    // The skill the tree counts the weapon under, which may differ from the
                    // vanilla skill printed above.
                    Skills.SkillType bars = WeaponAffixes.TreeSkill(w);
                    // A null result means that skill has no dedicated damage stat, and the skill
                    // damage line is skipped.
                    Stat? bonus = StatText.DamageFor(bars);
                    StatSet set = Progress.Current?.Stats;
                    Say(a.Context, $"  tree counts it as skill: {bars}");
                    if (bonus != null && set != null)
                        Say(a.Context, $"  skill damage ({bonus.Value}): {set.Get(bonus.Value):0.###}");
                    // The torch line is shown only when the item in hand is a torch.
                    if (set != null && w.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch)
                        Say(a.Context, $"  own torch line: damage {set.Get(Stat.DamagePct, Subjects.Of(Subject.Torch).Slotted()):0.###}, " +
                            $"speed {set.Get(Stat.Spd_Torch):0.###}, light {set.Get(Stat.TorchLightPct):0.###}, club: {(WeaponAffixes.TorchIsClub ? "yes" : "no")}");
                }, isCheat: true);
                new Terminal.ConsoleCommand("pt_rune", "[text] - show a message in runes, as at night or for points", (Terminal.ConsoleEventArgs a) =>
                {
                    // All words after the command are joined with spaces into the message. Without
                    // words the night-experience text is used with {0} replaced by 25.
                    RuneReveal.Show(a.Args.Length > 1 ? string.Join(" ", System.Linq.Enumerable.Skip(a.Args, 1)) : L.Id("ui.cmd.night-experience", "Night: +{0}% experience").Replace("{0}", "25"));
                    // RuneSfx.Last names the sound just chosen. The note appears when tree sounds
                    // are off, since then nothing is heard.
                    Say(a.Context, "herald shown; sound: " + RuneSfx.Last + (Plugin.TreeSounds.Value ? "" : "; tree sounds are off in settings"));
                }, isCheat: true);
                new Terminal.ConsoleCommand("pt_shield", "- rune shield: pool, on-screen layer, rune scatter", (Terminal.ConsoleEventArgs a) =>
                {
                    // A maximum of zero or less means no shield at all, and the hint on how to get
                    // one is appended.
                    float max = EnergyShield.Max;
                    Say(a.Context, $"shield {EnergyShield.Current:0}/{max:0}" + (max <= 0f ? " (no shield: take nodes or raise \"Energy shield for everyone\")" : "")
                        + (EnergyShield.Regenerating ? ", charging" : ""));
                    Say(a.Context, RuneShield.State());
                    Say(a.Context, EnergyShield.TextState());
                    // Demo runs after the state lines are printed, so the printed state is from
                    // before the demonstration.
                    RuneShield.Demo();
                }, isCheat: true);
                new Terminal.ConsoleCommand("pt_portals", "- knowledge portals: links, neighbours, whether one can be taken", (Terminal.ConsoleEventArgs a) =>
                {
                    Progress p = Progress.Current;
                    if (p == null) { Say(a.Context, "need a character in the world"); return; }
                    // An empty portal list ends the command before any per-portal lines.
                    if (Tree.Portals.Count == 0) { Say(a.Context, "no portals in the tree at all"); return; }
                    Say(a.Context, $"portals: {Tree.Portals.Count}, free points: {p.AvailablePoints}");
                    foreach (string id in Tree.Portals)
                    {
                        if (!Tree.Nodes.TryGetValue(id, out Node node)) { Say(a.Context, "  " + id + ": not in the tree"); continue; }
                        string links = string.Join(", ", node.Links);
                        // Neighbours of this portal the character has allocated.
                        var near = node.Links.Where(l => p.IsAllocated(l)).ToList();
                        // Other portals already allocated, which the verdict treats as an
                        // alternative to an allocated neighbour.
                        var portalNear = Tree.Portals.Where(x => x != id && p.IsAllocated(x)).ToList();
                        // The first matching reason wins. For example, an allocated portal reads
                        // "already allocated" even with zero free points. CanAllocate is consulted
                        // only once every simpler reason has been ruled out.
                        string verdict = p.IsAllocated(id) ? "already allocated"
                            : node.Broken ? "marked broken"
                            : p.AvailablePoints <= 0 ? "no free points"
                            : near.Count == 0 && portalNear.Count == 0 ? "no neighbour and no other portal allocated"
                            : p.CanAllocate(id) ? "can allocate" : "refused somewhere else - see log";
                        Say(a.Context, $"  {id} '{node.Name}': links {node.Links.Count} [{links}]; "
                            + $"allocated of them {near.Count}; other allocated portals {portalNear.Count}; {verdict}");
                    }
                }, isCheat: true);
                // The command name is kept and always answers with the same fixed message.
                new Terminal.ConsoleCommand("pt_zone", "[on|off|radius] - the rune zone around a knowledge portal", (Terminal.ConsoleEventArgs a) => Say(a.Context, "the rune zone is not in this build"), isCheat: true);
                new Terminal.ConsoleCommand("pt_blast", "- blast trail: how much each one grows and what it is measured by", (Terminal.ConsoleEventArgs a) =>
                {
                    // Each call flips the trace, so running it twice restores the previous state.
                    Blasts.Trace = !Blasts.Trace;
                    StatSet set = Progress.Current?.Stats;
                    // The three-section format prints positives with +, negatives with a minus
                    // sign and zero as "0%". The % multiplies by 100, so 0.15 shows as "+15%" and
                    // -0.05 as "−5%". Without stats all three show 0%.
                    Say(a.Context, (Blasts.Trace ? "blast trace on" : "blast trace off")
                        + $"; area of effect {(set == null ? 0f : set.Get(Stat.AreaPct)):+0.#%;−0.#%;0%}"
                        + $", bomb blast radius {(set == null ? 0f : set.Get(Stat.BlastRadiusPct)):+0.#%;−0.#%;0%}"
                        + $", blast resistance {(set == null ? 0f : set.Get(Stat.BlastResistPct)):+0.#%;−0.#%;0%}");
                }, isCheat: true);
                new Terminal.ConsoleCommand("pt_fists", "- what your unarmed attacks actually hit for", (Terminal.ConsoleEventArgs a) =>
                {
                    Player p = Player.m_localPlayer;
                    StatSet set = Progress.Current?.Stats;
                    if (p == null || set == null) { Say(a.Context, "need a character"); return; }
                    // Prefers the character's unarmed weapon and falls back to whatever weapon is
                    // current.
                    ItemDrop.ItemData fist = p.m_unarmedWeapon != null ? p.m_unarmedWeapon.m_itemData : p.GetCurrentWeapon();
                    if (fist?.m_shared == null) { Say(a.Context, "the game has no fist weapon"); return; }
                    const Skills.SkillType sk = Skills.SkillType.Unarmed;
                    WeaponProfile prof = WeaponAffixes.For(fist, false, true);
                    // skill is the skill multiplier at its centre value. tree adds the outgoing
                    // multiplier and the weapon profile bonus, so the two combine by addition.
                    float skill = StatText.SkillCenter(sk, set), tree =
                        Effects.OutgoingMult(sk, false, set, true, sk, null)
                        + WeaponAffixes.DamageBonus(prof, set);
                    HitData.DamageTypes dmg = fist.GetDamage();
                    // Only blunt, slash and pierce are summed; elemental damage on the fist is not
                    // in this figure.
                    float basePts = dmg.m_blunt + dmg.m_slash + dmg.m_pierce;
                    float bare = Effects.BareHandFlat(set);
                    float strength = StatText.Points(set, Stat.AttrStrength);
                    // When the character has UnarmedMightScale, Strength also feeds flat fist
                    // damage, shown below.
                    bool celestial = set.Has(Stat.UnarmedMightScale);
                    float attr = StatText.AttrPoints(sk, set);
                    Say(a.Context, $"fists: base {basePts:0.#} + flat {bare:0.#}, skill x{skill:0.##} (attribute {attr:0})");
                    Say(a.Context, $"  tree multiplier x{tree:0.###}");
                    // The Strength share is Strength divided by the "fists.might.per" tunable,
                    // floored at 0.01 to avoid dividing by zero. With 30 Strength and a tunable of
                    // 5 the line shows +6.
                    Say(a.Context, $"    fist damage {set.Get(Stat.Dmg_Unarmed):0.###}"
                        + $", bare hand {set.Get(Stat.BareHandDamagePct):0.###}"
                        + $", melee {set.Get(Stat.DamagePct, Subjects.Of(Subject.Melee).Slotted()):0.###}"
                        + $", global {set.Get(Stat.DamagePct):0.###}"
                        + $"; from Strength ({strength:0}) " + (celestial ? $"+{strength / Math.Max(0.01f, Tunables.Of("fists.might.per")):0.#} to flat" : "0"));
                    // Average hit = (base + flat) × skill × tree. For base 10, flat 2, skill 1.5,
                    // tree 1.2 that is 21.6. The crit factor is 1 plus both crit damage stats.
                    Say(a.Context, $"  average hit: {((basePts + bare) * skill * tree):0.#}"
                        + $", with crit x{(1f + set.Get(Stat.CritDamage_Unarmed) + set.Get(Stat.CritDamagePct)):0.##}");
                }, isCheat: true);
                new Terminal.ConsoleCommand("pt_gather", "[log] - how much damage your axe or pick deals to a resource", (Terminal.ConsoleEventArgs a) =>
                {
                    // "log" or its second spelling toggles hit tracing and skips the calculation
                    // entirely.
                    if (a.Args.Length > 1 && (a.Args[1] == "log" || a.Args[1] == "след")) { GatherTrace.Toggle(a.Context); return; }
                    Player p = Player.m_localPlayer;
                    ItemDrop.ItemData w = p?.GetCurrentWeapon();
                    StatSet set = Progress.Current?.Stats;
                    if (p == null || w?.m_shared == null || set == null) { Say(a.Context, "need a character with a tool in hand"); return; }
                    Skills.SkillType vanilla = w.m_shared.m_skillType;
                    Skills.SkillType figured = WeaponAffixes.TreeSkill(w);
                    WeaponProfile prof = WeaponAffixes.For(w);
                    HitData.DamageTypes dmg = w.GetDamage();
                    // With no skills component the level counts as 0.
                    float skillLevel = p.GetSkills() != null ? p.GetSkills().GetSkillLevel(vanilla) : 0f;
                    // Maps skill level onto a 0.4..1 multiplier: level 0 gives 0.4, level 50 gives
                    // 0.7, and 100 or more gives 1.
                    float lvl = Mathf.Lerp(0.4f, 1f, Mathf.Clamp01(skillLevel / 100f));
                    float tree = Effects.OutgoingMult(figured, false, set, false, figured, null)
                               + WeaponAffixes.DamageBonus(prof, set); // the multiplier the hit is applied with is this, not just the skill
                    Say(a.Context, $"{w.m_shared.m_name}: skill {vanilla} ({skillLevel:0}), tree kind {prof.Kind}" + (figured != vanilla ? $"; resource hit counts as {figured}" : ""));
                    Say(a.Context, $"  base hit: chop {dmg.m_chop:0.#}, pickaxe {dmg.m_pickaxe:0.#}; average skill multiplier x{lvl:0.##}");
                    // The skill damage figure is shown only when the tree skill has a damage stat;
                    // otherwise "0" is printed.
                    Say(a.Context, $"  tree multiplier: x{tree:0.###} (includes skill damage " + (StatText.DamageFor(figured) is Stat skillStat ? set.Get(skillStat).ToString("0.###") : "0")
                        + $", global {set.Get(Stat.DamagePct):0.###}, melee {set.Get(Stat.DamagePct, Subjects.Of(Subject.Melee).Slotted()):0.###})");
                    float vsAny = set.Get(Stat.DamagePct, Subjects.Of(Subject.VsResource).Slotted());
                    float vsTree = set.Get(Stat.DamagePct, Subjects.Of(Subject.VsTree).Slotted());
                    float vsOre = set.Get(Stat.DamagePct, Subjects.Of(Subject.VsOre).Slotted());
                    // Resource bonuses add to 1 rather than multiply. With vsTree 0.2 and vsAny
                    // 0.1 the tree factor is 1.3.
                    float treeMul = 1f + vsTree + vsAny, oreMul = 1f + vsOre + vsAny;
                    Say(a.Context, $"  resource bonuses: tree x{treeMul:0.###} (line 'damage to trees' {vsTree:0.###})"
                        + $", ore x{oreMul:0.###} (line 'damage to ore' {vsOre:0.###})");
                    // Per-hit estimate = base × skill factor × tree multiplier × resource factor.
                    // For chop 20, factor 0.7, tree 1.2 and tree bonus 1.3 that is 21.84.
                    float perTree = dmg.m_chop * lvl * tree * treeMul, perOre = dmg.m_pickaxe * lvl * tree * oreMul;
                    Say(a.Context, $"  average per hit: tree {perTree:0.#}, ore {perOre:0.#} (no crit)");

                    // What the view ray actually hits: is it a tree, and if so how much health is left to break
                    Camera cam = GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : Camera.main;
                    // Casts 20 m along the camera view and also hits trigger colliders, then looks
                    // for resource components on the hit object's parents.
                    if (cam != null && Physics.Raycast(cam.transform.position, cam.transform.forward, out RaycastHit rh, 20f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Collide))
                    {
                        TreeBase standing = rh.collider.GetComponentInParent<TreeBase>();
                        TreeLog log = rh.collider.GetComponentInParent<TreeLog>();
                        Destructible rock = rh.collider.GetComponentInParent<Destructible>();
                        MineRock5 vein = rh.collider.GetComponentInParent<MineRock5>();
                        // Components are checked in order standing tree, log, ore vein, rock; the
                        // first found is reported. Hits = ceil(health / per-hit): 200 / 21.84
                        // gives 10. A per-hit value of 0.01 or less reports 0 instead of dividing.
                        if (standing != null) Say(a.Context, $"  tree under the cursor: health {standing.m_health:0}, needs tool tier {standing.m_minToolTier} (yours {w.m_shared.m_toolTier}); about {(perTree > 0.01f ? Mathf.CeilToInt(standing.m_health / perTree) : 0)} hits");
                        else if (log != null) Say(a.Context, $"  log under the cursor: health {log.m_health:0}, needs tier {log.m_minToolTier}" +
                            $"; about {(perTree > 0.01f ? Mathf.CeilToInt(log.m_health / perTree) : 0)} hits");
                        else if (vein != null) Say(a.Context, $"  vein under the cursor: deposit health {vein.m_health:0}, needs tier {vein.m_minToolTier}" +
                            $"; about {(perOre > 0.01f ? Mathf.CeilToInt(vein.m_health / perOre) : 0)} hits");
                        else if (rock != null) Say(a.Context, $"  rock under the cursor: health {rock.m_health:0}, needs tier {rock.m_minToolTier}" +
                            $"; about {(perOre > 0.01f ? Mathf.CeilToInt(rock.m_health / perOre) : 0)} hits");
                        else Say(a.Context, "  not a tree or ore under the cursor");
                    }
                }, isCheat: true);
                new Terminal.ConsoleCommand("pt_ail", "what the target under the cursor resists and what is built up on it", (Terminal.ConsoleEventArgs a) =>
                {
                    Player p = Player.m_localPlayer;
                    if (p == null) { Say(a.Context, "no character"); return; }
                    var hover = p.GetHoverObject();
                    // Uses the player's hover object, so only what the game currently highlights
                    // can be inspected.
                    var target = hover != null ? hover.GetComponentInParent<Character>() : null;
                    if (target == null) { Say(a.Context, "no creature under the cursor - aim at it"); return; }
                    var set = Progress.Current?.Stats;
                    Say(a.Context, $"{Localization.instance.Localize(target.m_name)} · health {target.GetHealth():0}/{target.GetMaxHealth():0}" + (target.IsBoss() ? " · boss" : ""));
                    // The modifiers are read from the base Character type, so every creature shows
                    // its own resistances.
                    HitData.DamageModifiers dm = target.m_damageModifiers;
                    Say(a.Context, $"  resists: fire {Show(dm.m_fire)} · frost {Show(dm.m_frost)} · lightning {Show(dm.m_lightning)} · poison {Show(dm.m_poison)} · spirit {Show(dm.m_spirit)}");
                    Say(a.Context, $"          blunt {Show(dm.m_blunt)} · slash {Show(dm.m_slash)} · pierce {Show(dm.m_pierce)}");
                    Say(a.Context, "  built up: ignite " + Gauge(AilmentGauges.Kind.Ignite) + " · poison " + Gauge(AilmentGauges.Kind.Poison)
                        + " · bleed " + Gauge(AilmentGauges.Kind.Bleed) + " · chill " + Gauge(AilmentGauges.Kind.Chill) + " · shock " + Gauge(AilmentGauges.Kind.Shock));
                    // Corrosion.On is a fraction shown as a percent. Impales show the count on the
                    // target against the limit from the player's stats.
                    Say(a.Context, $"           armour break {Corrosion.On(target) * 100f:0}% · impales {Impale.On(target)} of {Impale.LimitOf(set)}");
                    var sem = target.GetSEMan();
                    // Each active effect adds its own word; an empty result prints "nothing".
                    string status = sem == null ? "" : (sem.HaveStatusEffect(SEMan.s_statusEffectBurning) ? " burning" : "")
                        + (sem.HaveStatusEffect(SEMan.s_statusEffectPoison) ? " poisoned" : "")
                        + (sem.HaveStatusEffect(SEMan.s_statusEffectFrost) ? " frozen" : "")
                        + (Combat.Bleeding(target) ? " bleeding" : "");
                    Say(a.Context, "  active now:" + (string.IsNullOrEmpty(status) ? " nothing" : status));
                    // Everything after this reads the player's stats, so without them only the
                    // target's state above is shown.
                    if (set == null) { Say(a.Context, "  no tree"); return; }
                    Say(a.Context, "  build-up from tree: ignite " + Build(Subject.Burning) + " · poison " + Build(Subject.Poisoning)
                        + " · bleed " + Build(Subject.Bleeding) + " · chill " + Build(Subject.Chill) + " · shock " + Build(Subject.Shock)
                        + " · impale " + Build(Subject.Impale) + " · stagger " + Build(Subject.Staggering));
                    // Lists the test grants from pt_give, since they feed the build-up figures
                    // below.
                    if (Progress.DevAffixes.Count > 0)
                    {
                        Say(a.Context, $"  from the smart line ({Progress.DevAffixes.Count}):");
                        foreach (Mod m in Progress.DevAffixes) Say(a.Context, "    " + StatText.DescribeMod(m));
                    }
                    // On an enemy the same way as on the player: to fill, not on top of the basis.
                    float basis = EnemyDifficulty.BaseMaxHealth(target);
                    // The gauge fills at Ailments.Full times the target's base max health, so need
                    // is the raw damage that fills it with no build-up bonus.
                    float need = Ailments.Full * basis;
                    Say(a.Context, $"  damage left until ailment: fire {Remaining(Subject.Burning, AilmentGauges.Kind.Ignite)}"
                        + $" · poison {Remaining(Subject.Poisoning, AilmentGauges.Kind.Poison)}"
                        + $" · slash {Remaining(Subject.Bleeding, AilmentGauges.Kind.Bleed)}");
                    Say(a.Context, "  the gauge is fed by damage that got through resistances: with immunity build-up will not help");

                    // Maps the modifier to a word; values not listed print as "normal".
                    string Show(HitData.DamageModifier mod)
                    {
                        switch (mod)
                        {
                            case HitData.DamageModifier.VeryResistant: return "very resistant";
                            case HitData.DamageModifier.Immune: return "IMMUNE";
                            case HitData.DamageModifier.VeryWeak: return "very weak";
                            case HitData.DamageModifier.Weak: return "weak";
                            case HitData.DamageModifier.Resistant: return "resistant";
                            default: return "normal";
                        }
                    }

                    // Current fill of the target's gauge as a whole percent.
                    string Gauge(AilmentGauges.Kind kind) => (AilmentGauges.Shown(target, kind) * 100f).ToString("0") + "%";

                    // Sum of the ailment-specific build-up and the general build-up: 0.3 plus 0.2
                    // shows as 50%.
                    string Build(Subject who) =>
                        ((set.Get(Stat.AilmentBuildPct, Subjects.Of(who).Slotted()) + set.Get(Stat.AilmentBuildPct)) * 100f).ToString("0") + "%";

                    // total = need / (1 + build), floored at 0.01 in the divisor. What remains is
                    // total × (1 − current fill). With need 500, build 0.25 and a gauge at 0.4:
                    // 400 total, 240 left. A fill over 1 reports 0 left.
                    string Remaining(Subject who, AilmentGauges.Kind kind)
                    {
                        float build = set.Get(Stat.AilmentBuildPct, Subjects.Of(who).Slotted()) + set.Get(Stat.AilmentBuildPct);
                        float total = need / Mathf.Max(0.01f, 1f + build);
                        return $"{total * Mathf.Max(0f, 1f - AilmentGauges.Shown(target, kind)):0} ({total:0} total)";
                    }
                });
                new Terminal.ConsoleCommand("pt_plant", "what plant is under the cursor and why it is what it is", (Terminal.ConsoleEventArgs a) =>
                {
                    Player p = Player.m_localPlayer;
                    if (p == null) { Say(a.Context, "no character"); return; }
                    GameObject go = p.GetHoverObject();
                    // Without a hover object, falls back to a 20 m camera ray that ignores trigger
                    // colliders.
                    if (go == null)
                    {
                        Camera cam = GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : Camera.main;
                        if (cam == null) { Say(a.Context, "no camera"); return; }
                        if (!Physics.Raycast(cam.transform.position, cam.transform.forward, out RaycastHit rh, 20f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) { Say(a.Context, "nothing under the cursor (come closer)"); return; }
                        go = rh.collider.gameObject;
                    }
                    Plant plant = go.GetComponentInParent<Plant>();
                    Pickable pick = go.GetComponentInParent<Pickable>();
                    TreeBase tree = go.GetComponentInParent<TreeBase>();
                    // Net view is taken from the plant first, then the pickable, then any ZNetView
                    // higher up.
                    ZNetView view = plant?.m_nview ?? pick?.m_nview ?? go.GetComponentInParent<ZNetView>();
                    // The prefab name is used only when the net view has a ZDO; otherwise the raw
                    // object name is printed.
                    string prefab = view != null && view.GetZDO() != null ? Utils.GetPrefabName(view.gameObject) : go.name;
                    // Classification order is sprout, gatherable, tree. An object carrying several
                    // of these is reported as the first.
                    Say(a.Context, $"under the cursor: {prefab} — " + (plant != null ? "sprout (Plant)" : pick != null ? "gatherable (Pickable)" : tree != null ? "tree (TreeBase)" : "not a plant"));
                    if (pick != null)
                        Say(a.Context, $"  vanilla gives on pickup: {pick.m_amount} pcs" + (pick.m_itemPrefab != null ? " (" + pick.m_itemPrefab.name + ")" : " (item not set)")
                            + $", regrows in {pick.m_respawnTimeMinutes:0.#} min");
                    // Only the first grown prefab is described, even when a plant lists several.
                    if (plant != null && plant.m_grownPrefabs != null && plant.m_grownPrefabs.Length > 0)
                    {
                        GameObject grown = plant.m_grownPrefabs[0];
                        Pickable pk = grown != null ? grown.GetComponent<Pickable>() : null;
                        Say(a.Context, "  grows into: " + (grown != null ? grown.name : "?")
                            + (pk != null ? $", and it will give {pk.m_amount} pcs" : ", it has no pickup"));
                    }
                    if (view != null)
                    {
                        ZDO zdo = view.GetZDO();
                        // The credit mark and its "grow" and "crowd" bonuses are read from the net
                        // view. "foreign mechanic" is added when the object is neither a Plant nor
                        // a Pickable.
                        Say(a.Context, "  ZDO owner: " + (view.IsOwner() ? "this client" : "another client/server")
                            + ", mark" + (plant == null && pick == null ? " (foreign mechanic)" : "") + ": " + (Credit.Known(view) ? Credit.By(view) : "none")
                            + $", growth speed in mark: {Credit.Bonus(view, "grow"):0.###}"
                            + ", crowding allowed: " + (Credit.Bonus(view, "crowd") > 0f ? "yes" : "no"));
                    }
                    if (plant != null)
                    {
                        // Grow time comes through Reflect and shows "?" when it cannot be read.
                        Say(a.Context, $"  verdict: {plant.GetStatus()}, grow time (with our bonus): {Reflect(plant)} s");
                        Say(a.Context, "  full hover text: " + plant.GetHoverText().Replace("\n", " | "));
                        // A sprout ends the report here; the pickable diagnostics below apply only
                        // to gatherables.
                        return;
                    }
                    if (pick != null)
                    {
                        // CanBePicked false is read as already picked and regrowing.
                        Say(a.Context, "  picked: " + (!pick.CanBePicked() ? "yes, regrowing" : "no, ready to pick")
                            + $", regrow: {pick.m_respawnTimeMinutes} min"
                            + ", pick animation: " + (pick.m_useInteractAnimation ? "yes" : "no")
                            + ", our pickup count: " + (Gathering.Harvested(pick) ? "yes" : "no"));
                        GameObject hide = pick.m_hideWhenPicked;
                        ZDO zdo = pick.m_nview != null && pick.m_nview.IsValid() ? pick.m_nview.GetZDO() : null;
                        // Compares three views of the picked state: the hide model's visibility,
                        // the private m_picked field read through Reflect2, and the picked flag on
                        // the ZDO.
                        Say(a.Context, "  hide on pick: " + (hide == null ? "NOTHING (reference empty)" : (hide.activeSelf ? "object present, VISIBLE" : "object present, hidden")) +
                            ", m_picked field: " + (Reflect2(pick) ? "yes" : "no") +
                            ", world mark: " + (zdo != null ? (zdo.GetBool(ZDOVars.s_picked, false) ? "yes" : "no") : "no ZDO") +
                            $", enabled: {pick.m_enabled}");
                        Say(a.Context, "  full hover text: " + pick.GetHoverText().Replace("\n", " | "));
                        // A berry bush is often several pickables sitting close together: usually only one of them
                        // carries the 'hide on pick' model, so the others stay in the frame for good.
                        int others = 0;
                        // Scans every loaded Pickable in the scene and lists only those within 2.5
                        // m of this one.
                        foreach (Pickable q in UnityEngine.Object.FindObjectsOfType<Pickable>())
                        {
                            if (q == null || q == pick) continue;
                            float d = Vector3.Distance(q.transform.position, pick.transform.position);
                            if (d > 2.5f) continue;
                            Say(a.Context, $"  also nearby: {Utils.GetPrefabName(q.gameObject)} at {d:0.##} m, " +
                                (q.CanBePicked() ? "ready to pick" : "picked") + ", model " + (q.m_hideWhenPicked == null ? "nothing to hide" : (q.m_hideWhenPicked.activeSelf ? "VISIBLE" : "hidden")));
                            others++;
                        }
                        // Sprouts within the same 2.5 m also count as neighbours.
                        foreach (Plant near in UnityEngine.Object.FindObjectsOfType<Plant>())
                        {
                            if (near == null) continue;
                            if (Vector3.Distance(near.transform.position, pick.transform.position) > 2.5f) continue;
                            Say(a.Context, $"  also a sprout nearby: {Utils.GetPrefabName(near.gameObject)}, {near.GetStatus()}");
                            others++;
                        }
                        // If something named with hide_when_picked is still rendered right here, the thing visible
                        // is some other renderer that the pickable does not control at all.
                        int visibleRenderers = 0;
                        // Counts enabled renderers under the pickable that are not children of the
                        // hide model. GetComponentsInChildren(false) leaves out inactive objects.
                        foreach (Renderer r in pick.GetComponentsInChildren<Renderer>(false))
                            if (r != null && r.enabled && !(hide != null && r.transform.IsChildOf(hide.transform)))
                                visibleRenderers++;
                        if (visibleRenderers > 0) Say(a.Context, $"  VISIBLE renderers outside 'hide on pick': {visibleRenderers}");
                        // Printed only when neither neighbours nor stray renderers were found.
                        if (others == 0 && visibleRenderers == 0) Say(a.Context, "  nothing else at this point - the model is drawn neither by the mod nor by vanilla from here");
                    }
                }, isCheat: true);
                new Terminal.ConsoleCommand("pt_comfort", "where comfort and rested charges come from", (Terminal.ConsoleEventArgs a) =>
                {
                    Player p = Player.m_localPlayer;
                    if (p == null) { Say(a.Context, "no character"); return; }
                    StatSet set = Progress.Current?.Stats;
                    bool shel = p.InShelter();
                    int total = p.GetComfortLevel();
                    // The tree's share is taken only in shelter, as the total minus the comfort
                    // last recorded for vanilla. Total 12 with vanilla 9 gives 3.
                    int ours = shel ? total - Effects.LastVanillaComfort : 0;
                    bool torch = Effects.TorchNear(p), fire = Effects.NearFire(p.transform.position);
                    // total − ours is just the vanilla value, shown as what comfort would be
                    // without the tree.
                    Say(a.Context, $"sheltered: {(shel ? "yes" : "no")}, game comfort: {total}" + (shel ? $" (without the tree it would be {total - ours})" : " (outside shelter comfort is always 1)"));
                    // Splits the tree share into flat comfort, increased percent, torch and
                    // campfire bonuses. The yes/no flags say whether the torch and fire conditions
                    // hold right now.
                    Say(a.Context, $"  from the tree: comfort nodes +{(set != null ? Mathf.RoundToInt(set.Flat(Stat.ComfortFlat)) : 0)}, "
                        + $"{(set != null ? set.Alt(Stat.ComfortFlat, Form.Inc) * 100f : 0f):0.#}% increased"
                        + $", torch +{(set != null ? Mathf.RoundToInt(set.Get(Stat.TorchComfortFlat)) : 0)}"
                        + $" (torch in hand or nearby: {(torch ? "yes" : "no")})"
                        + $", campfire +{(set != null ? Mathf.RoundToInt(set.Get(Stat.FireComfortFlat)) : 0)}"
                        + $" (burning nearby: {(fire ? "yes" : "no")}); total {ours}");
                    // Rested state as the mod tracks it: active flag, stacks, power multiplier and
                    // points.
                    Say(a.Context, $"  rested: {(Rested.Active ? "yes" : "no")}, stacks {Rested.Stacks}"
                        + $", power x{Rested.Power:0.##}, points {Rested.Points:0.##}");
                    var rest = p.GetSEMan()?.GetStatusEffect(SEMan.s_statusEffectRested);
                    // The timer line appears only when the rested effect is actually on the
                    // player.
                    if (rest != null) Say(a.Context, $"  rested timer: {rest.GetRemaningTime():0} of {rest.m_ttl:0} s");
                    Say(a.Context, $"  the game recomputes comfort every two seconds: after a node change wait a couple of seconds");
                }, isCheat: true);
                new Terminal.ConsoleCommand("pt_loc", "[seed|reload] - your own translation of the mod, one that survives an update", (Terminal.ConsoleEventArgs a) =>
                {
                    string word = a.Args.Length > 1 ? a.Args[1] : "";
                    // "reload" or its second spelling rereads translations without writing
                    // anything.
                    if (word == "reload" || word == "перечитать")
                    {
                        L.Reload(); Say(a.Context, "translation reloaded"); return;
                    }
                    if (word == "seed" || word == "заготовка")
                    {
                        try
                        {
                            // Seed writes a template for the current game language and returns its
                            // path. It is reloaded at once, and any exception is caught and
                            // printed, so a failed write does not leave the command half done.
                            string file = L.Seed(L.CurrentLanguage());
                            L.Reload();
                            Say(a.Context, "template is here: " + file);
                            Say(a.Context, "edit the right column, then pt_loc reload - and everything is in place, updates will not touch it");
                        }
                        catch (Exception e) { Say(a.Context, "failed: " + e.Message); }
                        return;
                    }
                    // With no recognised word, prints the language and both translation folders.
                    Say(a.Context, "game language: " + L.CurrentLanguage());
                    Say(a.Context, "shipped translations: " + L.Dir);
                    Say(a.Context, "own translations (updates do not touch them): " + L.UserDir);
                    Say(a.Context, "pt_loc seed - place the template, pt_loc reload - reload after editing");
                });
                new Terminal.ConsoleCommand("pt_doors", "which doors are nearby and what the shoulder does to them", (Terminal.ConsoleEventArgs a) =>
                {
                    Player p = Player.m_localPlayer;
                    if (p == null) { Say(a.Context, "no character"); return; }
                    // DoorReport returns several lines, which are printed one by one.
                    foreach (string l in Conveniences.DoorReport(p).Split('\n')) Say(a.Context, l);
                }, isCheat: true);
                new Terminal.ConsoleCommand("pt_dmgpanel", "- what the damage window computed for bare hands on the last node under the cursor", (Terminal.ConsoleEventArgs a) =>
                {
                    // Prints the debug text the damage preview last stored, then one line per
                    // preview entry showing current → next hit and per-second values.
                    Say(a.Context, Preview.Debug);
                    foreach (Preview.Line l in Preview.Lines)
                        Say(a.Context, $"  {l.Name}: hit {l.HitNow:0.##} → {l.HitNext:0.##}, per second {l.DpsNow:0.##} → {l.DpsNext:0.##}");
                    // Also written through the plugin logger, separately from the Unity log line
                    // Say already produced.
                    Plugin.Log?.LogInfo("[pt_dmgpanel] " + Preview.Debug);
                });
                new Terminal.ConsoleCommand("pt_brew", "what is stamped on the brews, oils and food in the bag", (Terminal.ConsoleEventArgs a) =>
                {
                    var inv = Player.m_localPlayer?.GetInventory();
                    if (inv == null) { Say(a.Context, "no character"); return; }
                    int n = 0;
                    foreach (ItemDrop.ItemData it in inv.GetAllItems())
                    {
                        if (it?.m_shared == null) continue;
                        // Brew kind, potency and ageing are read from the item's stamps; food
                        // fullness comes from the "pt.food" stamp.
                        var kind = Brewing.Kind(it); float give = Brewing.Power(it), age = Brewing.Keep(it);
                        float eat = Crafting.Stamped(it, "pt.food");
                        // Items with no brew kind and no positive food stamp are skipped.
                        if (kind == BrewKind.None && eat <= 0f) continue;
                        string name = Localization.instance.Localize(it.m_shared.m_name);
                        // The crafter name is shown only when both an id and a name are present.
                        string who = it.m_crafterID != 0 && !string.IsNullOrEmpty(it.m_crafterName) ? it.m_crafterName : "unknown crafter";
                        // Any brew kind other than mead or potion is labelled oil. Ageing is shown
                        // only when above zero.
                        string what = kind != BrewKind.None
                            ? (kind == BrewKind.Mead ? "mead" : kind == BrewKind.Potion ? "potion" : "oil") + $", potency +{give * 100f:0.#}%"
                              + (age > 0f ? $", ageing +{age * 100f:0.#}%" : "")
                            : $"food, fullness +{eat * 100f:0.#}%";
                        Say(a.Context, $"  {name} ×{it.m_stack}: {what}; made by {who}");
                        n++;
                    }
                    if (n == 0) Say(a.Context, "no meads, oils or prepared food with a maker mark in the bag");
                }, isCheat: true);
                new Terminal.ConsoleCommand("pt_info", "what the character has right now", (Terminal.ConsoleEventArgs a) =>
                {
                    Progress p = Progress.Current;
                    if (p == null) { Say(a.Context, "no character"); return; }
                    // Level, xp, points, allocated node count and the free allocation flag, in one
                    // line.
                    Say(a.Context, $"Path of Selnotix 7.5.7: level {p.Level}, xp {p.Xp:0}/{p.XpToNext:0}, " +
                        $"points {p.AvailablePoints} of {p.TotalPoints}, nodes allocated {p.SpentPoints}, " +
                        "free allocation: " + (Progress.FreeAllocation ? "yes" : "no"));
                }, isCheat: true);
            }
        }

        /// <summary>
        /// Reads the Pickable field m_picked by reflection, public or not. A missing field or a
        /// non-bool value counts as not picked.
        /// </summary>
        private static bool Reflect2(Pickable p)
        {
            var f = typeof(Pickable).GetField("m_picked", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            return f != null && f.GetValue(p) is bool && (bool)f.GetValue(p);
        }

        /// <summary>
        /// Invokes the non-public GetGrowTime on the plant. "?" is returned if the method is
        /// missing or if the call or the float cast throws; otherwise the time shows in whole
        /// seconds.
        /// </summary>
        private static string Reflect(Plant plant)
        {
            var m = typeof(Plant).GetMethod("GetGrowTime", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            if (m == null) return "?";
            try { return ((float)m.Invoke(plant, null)).ToString("0"); } catch { return "?"; }
        }

        private static void GiveHorn(Player p, Terminal t)
        {
            // Any item Companions.IsWhistle accepts counts as the horn already owned, so no second
            // one is added.
            if (p.GetInventory().GetAllItems().Exists(i => Companions.IsWhistle(i)))
            { Say(t, "the horn is already in your bag"); return; }
            // Quality 1 like the whistle; level and code travel in custom data.
            ItemDrop.ItemData item = p.GetInventory().AddItem("pov_companion_whistle", 1, 1, 0, p.GetPlayerID(), p.GetPlayerName());
            Say(t, item != null ? "companion horn added" : "no room for the horn");
        }

        // The result goes both to the console and to the log with one prefix, so it can be collected from the log.
        private static void Say(Terminal t, string text) { t.AddString(text); Debug.Log("[PassiveTree] " + text); }

        /// <summary>
        /// Every stat the nodes have written on, read or built elsewhere, and whether the number is
        /// as it comes out. A faulty mod out in the open, or a stat that stopped feeding on the tree,
        /// shows at once and in which direction.
        /// </summary>
        private static void AuditAll(Terminal term)
        {
            // Works on the character's currently loaded progress; without one nothing is audited.
            Progress p = Progress.Current;
            if (p == null) { Say(term, "no character"); return; }

            // What the nodes write per stat and form
            var written = new Dictionary<(Stat key, Form form), float>();
            // Unlike pt_stat, lines in Inc and More form are also set aside, so only additive
            // forms are compared.
            var aside = new HashSet<Stat>(); // slot, condition, ceiling: the pure-line sum is not the result

            // Groups plain lines by the normalised (stat, form) pair, so aliases of one stat share
            // a total.
            void Take(List<Mod> mods)
            {
                if (mods == null) return;
                foreach (Mod m in mods)
                {
                    (Stat key, Form form) = Attrs.Normalize(m.Key, m.Form);
                    if (m.AnyOver || m.AnyCond || m.From != AffixSource.None || form == Form.More || form == Form.Inc) { aside.Add(key); continue; }
                    // LegacyValue converts the raw line value into the scale the stat set works in
                    // before summing.
                    float v = Attrs.LegacyValue(m.Key, m.Value);
                    var k = (key, form);
                    // Sums per (stat, form): two flat lines of 5 and 3 on one stat give 8.
                    written[k] = (written.TryGetValue(k, out float a) ? a : 0f) + v;
                }
            }
            // The allocated nodes applied to an empty set, so that gear and derived values stay out of the verdict
            var sink = new StatSet { Situational = p.Stats.Situational };
            // One set shared across every AddNodeStats call in the loop, as in pt_stat.
            HashSet<string> done = new HashSet<string>();
            foreach (string id in p.Allocated)
            {
                // Same skip rule as pt_stat: unknown ids and broken nodes do not count.
                if (!Tree.Nodes.TryGetValue(id, out Node n) || n.Broken) continue;
                int choice = p.ChoiceOf(id);
                Take(n.Mods);
                // Mastery option mods are taken only for an in-range choice whose option is not
                // broken.
                if (n.IsMastery && n.Options != null && choice >= 0 && choice < n.Options.Count && !n.Options[choice].Broken) Take(n.Options[choice].Mods);
                Progress.AddNodeStats(sink, n, choice, done, 0f, false);
            }

            int mismatch = 0, checkedCount = 0;
            foreach (var e in written)
            {
                Stat key = e.Key.key; Form form = e.Key.form;
                if (aside.Contains(key)) continue; // slot/condition/ceiling is not a pure sum: different command
                checkedCount++;
                // Flat totals are compared with the set's flat part only; other forms with the
                // stat's full value.
                float got = form == Form.Flat ? sink.Flat(key) : sink.Get(key);
                // Tolerance is the larger of 0.001 and 0.1% of the written value: written 50
                // allows ±0.05, written 0.2 allows ±0.001.
                bool same = Mathf.Abs(got - e.Value) <= Mathf.Max(0.001f, Mathf.Abs(e.Value) * 0.001f);
                if (!same)
                {
                    mismatch++;
                    Say(term, $"MISMATCH {key}{(form == Form.Flat ? " (flat)" : "")}: written {e.Value:0.###}, nodes give {got:0.###}");
                }
            }
            // Skipped stats are counted only in this summary; they need pt_stat with a name for
            // detail.
            Say(term, $"stats checked: {checkedCount}, mismatches: {mismatch}" + (aside.Count > 0 ? $"; skipped with a slot or condition: {aside.Count}" : ""));
            if (mismatch == 0) Say(term, "everything written on nodes reaches stats with no loss and no extras");
        }

        /// <summary>
        /// Same as Arg but reads the third word. Returns true when it is missing, with n at the
        /// fallback, or when it parses.
        /// </summary>
        private static bool Arg2(Terminal.ConsoleEventArgs a, out int n, int fallback)
        {
            n = fallback;
            return a.Args.Length < 3 || int.TryParse(a.Args[2], out n);
        }

        /// <summary>
        /// "pt_points" gives true and 10, "pt_points 25" gives true and 25. "pt_points x" gives
        /// false, with n left at 0 by the failed TryParse, so callers print usage instead of using
        /// n.
        /// </summary>
        private static bool Arg(Terminal.ConsoleEventArgs a, out int n, int fallback)
        {
            n = fallback;
            return a.Args.Length < 2 || int.TryParse(a.Args[1], out n);
        }
    }
}
