/*
 * Runs a phased in-game check of the hall-map feature and logs a one-line summary. The optional
 * part list picks which steps run, and a part starting with "rs" runs only the restart check.
 * Otherwise the player is made invulnerable and moved to the arena. Three randomly tagged test
 * gates are registered, and saving and the server launch hook are overridden while the steps run.
 * The finally block then removes every gate, session, shop and customData entry the steps could
 * have made, and restores the overridden settings. The problem count in the summary comes from
 * acBad, which the steps increase.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Encounters.Halls;
using PassiveTree.Encounters.HallMaps;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Carved boards over many seeds: each keeps its entry, its boss cell, the reserved boss row
        // and a way of the shortest length; the boards that fell back to the full mask are counted.
        static void MapMasks()
        {
            Line("  -- masks");
            int bad = 0, fallbacks = 0;
            string first = null;
            for (int seed = 1; seed <= 200; seed++)
            {
                HallMap m = HallMapBoard.NewBoard(seed, out bool fallback);
                if (fallback) fallbacks++;
                if (!HallMapBoard.Verify(m, out string why))
                {
                    bad++;
                    if (first == null) first = "seed " + seed + ": " + why;
                }
            }
            Ac(bad == 0, "200 carved boards verify: " + bad + " refused" + (first != null ? " (" + first + ")" : "") + ", " + fallbacks + " on the fallback mask");
        }

        // The demo board's cells read their shapes from the board's own connections.
        static void MapShapes()
        {
            Line("  -- shapes");
            HallMap demo = HallMapDemo.Make(Theme.Ash, 0);
            var got = HallMapDemo.Shapes.Select(kv => (cell: kv.Key, want: kv.Value, shape: HallMapBoard.ShapeOf(demo, kv.Key.Item1, kv.Key.Item2, out _))).ToList();
            Ac(got.All(g => g.shape == g.want), "demo shapes by the board: " + string.Join(", ", got.Select(g => g.cell.Item1 + "," + g.cell.Item2 + " " + g.shape + (g.shape == g.want ? "" : " (expected " + g.want + ")"))));
        }

        // HallMaps self-check, phased. A part starting with 'rs' runs only that restart check;
        // otherwise each requested part runs its step, and everything the test changed is
        // restored at the end, which logs:
        //   hallmaps: OK; errors: 0
        private static IEnumerator HallMapsStep(Player p, string only)
        {
            ErrStart();
            // Resetting acBad here means the summary counts only the problems from this run.
            acBad = 0;
            // Parts are split on '+' or ','. For example, "shop,drops" gives {shop, drops}, while
            // null or empty input gives an empty set.
            var parts = new HashSet<string>((only ?? "").Split(new[] { '+', ',' }, StringSplitOptions.RemoveEmptyEntries));
            // An empty set or "all" selects every step that is checked through Wants.
            bool Wants(string key) => parts.Count == 0 || parts.Contains("all") || parts.Contains(key);
            // A restart part skips the arena setup, so the finally block never runs for it and
            // there is nothing to restore.
            string rs = parts.FirstOrDefault(x => x.StartsWith("rs", StringComparison.Ordinal));
            if (rs != null)
            {
                yield return MapRestart(p, rs);
                Line("  hallmaps " + rs + ": " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
                yield break;
            }
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);
            // The local player is read again after the move, so later steps use the current player
            // object.
            p = Player.m_localPlayer;
            // The random suffix keeps these gates apart from any real ones. The "-low" and
            // "-north" gates cover a low level and a second theme.
            string tag = "hmtest" + UnityEngine.Random.Range(10000, 99999), loTag = tag + "-low", noTag = tag + "-north";
            HallMapServer.TestGates[tag] = new HallMapServer.GateInfo { Found = true, Level = 200, Biome = Theme.Ash, Pos = p.transform.position };
            HallMapServer.TestGates[loTag] = new HallMapServer.GateInfo { Found = true, Level = 20, Biome = Theme.Forest, Pos = p.transform.position };
            HallMapServer.TestGates[noTag] = new HallMapServer.GateInfo { Found = true, Level = 250, Biome = Theme.North, Pos = p.transform.position };
            // The launch hook is saved so the finally block can put it back after any step
            // replaces it.
            var realLaunch = HallMapApi.ServerLaunch;
            HallMapClient.NoSave = true;
            try
            {
                if (Wants("masks"))
                {
                    MapMasks();
                }
                if (Wants("shapes"))
                {
                    MapShapes();
                }
                if (Wants("validate"))
                {
                    MapValidate();
                }
                // MapLive receives Wants so that it can choose among its own sub-parts.
                if (Wants("txn") || Wants("pack") || Wants("runes") || Wants("reopen"))
                {
                    yield return MapLive(p, tag, Wants);
                }
                if (Wants("levels"))
                {
                    yield return MapLevels(Player.m_localPlayer, loTag, noTag);
                }
                if (Wants("drops"))
                {
                    yield return MapDrops(Player.m_localPlayer);
                }
                if (Wants("shop"))
                {
                    yield return MapShop(Player.m_localPlayer, tag + "-shop");
                }
                if (Wants("uniques"))
                {
                    yield return MapUniques(Player.m_localPlayer, tag + "-uniq");
                }
                // Pad, stack and layers use Contains rather than Wants, so they run only when
                // named explicitly and never under "all" or an empty list.
                if (parts.Contains("pad"))
                {
                    yield return MapPad(Player.m_localPlayer, tag + "-pad");
                }
                if (parts.Contains("stack"))
                {
                    yield return MapStack(Player.m_localPlayer, tag + "-stack", loTag);
                }
                if (Wants("bosses"))
                {
                    yield return MapBosses(Player.m_localPlayer, tag + "-boss");
                }
                if (parts.Contains("layers"))
                {
                    yield return MapLayers(Player.m_localPlayer, tag + "-layers");
                }
            }
            finally
            {
                // --- sweep + restore
                Player lp = Player.m_localPlayer;
                // Cleanup covers every derived tag whether or not its step ran, so a partial run
                // leaves nothing behind.
                HallMapApi.ServerLaunch = realLaunch; HallMapClient.NoSave = false; HallMapClient.TestHold = false;
                HallMapServer.Forget(tag + "-uniq", lp.GetPlayerID()); HallMapServer.TestGates.Remove(tag + "-uniq"); HallMapClient.Sessions.Remove(tag + "-uniq"); HallMapDefs.TestKeys = null;
                HallMapServer.Forget(tag + "-boss", lp.GetPlayerID()); HallMapServer.TestGates.Remove(tag + "-boss"); HallMapClient.Sessions.Remove(tag + "-boss"); SelfTest.PadSim.On = false;
                HallMapServer.Forget(tag + "-stack", lp.GetPlayerID()); HallMapServer.TestGates.Remove(tag + "-stack"); HallMapClient.Sessions.Remove(tag + "-stack");
                HallMapServer.Forget(tag + "-pad", lp.GetPlayerID()); HallMapServer.TestGates.Remove(tag + "-pad"); HallMapClient.Sessions.Remove(tag + "-pad");
                HallMapServer.Forget(tag + "-layers", lp.GetPlayerID()); HallMapServer.TestGates.Remove(tag + "-layers"); HallMapClient.Sessions.Remove(tag + "-layers");
                HallMapShop.Forget(tag + "-shop"); HallMapServer.TestGates.Remove(tag + "-shop"); HallMapShopWindow.Close();
                foreach (var k in new[] { tag, loTag, noTag })
                {
                    HallMapServer.Forget(k, lp.GetPlayerID()); HallMapServer.TestGates.Remove(k); HallMapClient.Sessions.Remove(k);
                }
                // Passing null to TestSet clears the test value for this tunable.
                Tunables.TestSet("halls.map.min-path", null);
                // These customData keys are dropped so that test state does not stay on the
                // player.
                HallMapWindow.Close(); lp.m_customData.Remove("pt.hmap.txn"); lp.m_customData.Remove("pt.hmap.got"); lp.m_customData.Remove("pt.hmap.gates");
                Line("  hallmaps: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
            }
        }
    }
}
