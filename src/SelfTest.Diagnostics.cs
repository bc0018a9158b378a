/*
 * Runs diagnostic passes inside a live game session and gathers their output as text lines.
 * Survey, Overlaps, Inventory and Crate append to a StringBuilder passed in by the caller. Chains,
 * Chests and Hold are coroutines that build their own output, write it to Out when Out is set, and
 * quit the application. ZoomThenQuit also writes the caller's builder and quits, so nothing can be
 * appended to that builder after it runs. Several passes reach private members by name through
 * Harmony's Traverse and AccessTools, so those names are looked up only at run time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using PassiveTree.UI;
using Splatform;
using UnityEngine;

namespace PassiveTree;

/// <summary>Self tests run inside the game: patch overlaps with other mods, the local
/// player's bag, packing a ship into a crate and placing it again, zooming both screens
/// of the passive tree, lightning chains between wet and dry boars, and the chest-only
/// drops of spawned containers. Results are written to a file, then the game quits.</summary>
public static partial class SelfTest
{
    /// <summary>Lists the loaded world records, the items on the ground, the scene prefabs, the ObjectDB items and the recipes.</summary>
    private static void Survey(Player p, StringBuilder sb)
    {
        var scene = ZNetScene.instance;
        // Reads the private record table so that every loaded record is counted, not only those
        // with a live object.
        var records = Traverse.Create(ZDOMan.instance).Field("m_objectsByID").GetValue<Dictionary<ZDOID, ZDO>>();
        // Both tallies are sorted so repeated runs print in the same order and can be compared.
        // Missing prefabs are keyed by the raw prefab hash, because no name can be recovered for
        // them.
        var missing = new SortedDictionary<int, int>();
        var placed = new SortedDictionary<string, int>(StringComparer.Ordinal);
        foreach (var z in records.Values)
        {
            var go = scene.GetPrefab(z.GetPrefab());
            // TryGetValue leaves the count at 0 for a new key, so the first sighting stores 1. The
            // else branch counts only records whose prefab carries an ItemDrop, keyed by prefab
            // name.
            if (go == null) { missing.TryGetValue(z.GetPrefab(), out var c); missing[z.GetPrefab()] = c + 1; }
            else if (go.GetComponent<ItemDrop>() != null) { placed.TryGetValue(go.name, out var c2); placed[go.name] = c2 + 1; }
        }
        sb.AppendLine("# player at " + p.transform.position.ToString("F0") + ", world records loaded " + records.Count);
        sb.AppendLine("# world records without prefab: " + missing.Count);
        foreach (var kv in missing) sb.AppendLine("missing " + kv.Key + " x" + kv.Value);
        sb.AppendLine("# items on the ground (whole loaded world)");
        foreach (var kv in placed) sb.AppendLine("ground " + kv.Key + " x" + kv.Value);
        sb.AppendLine("# scene prefabs");
        foreach (var go in scene.m_prefabs.Where(x => x != null).OrderBy(x => x.name, StringComparer.Ordinal))
        {
            var hash = go.name.GetStableHashCode();
            // Checks that hashing the prefab's name leads back to the same object. "OTHER" means
            // another prefab holds that hash, and "UNNAMED" means the hash is absent from the
            // lookup.
            var named = scene.m_namedPrefabs.TryGetValue(hash, out var got) ? (got == go ? "ok" : "OTHER:" + (got != null ? got.name : "null")) : "UNNAMED";
            // The null check on each component keeps a prefab with a missing script listable,
            // shown as "?".
            sb.AppendLine("prefab " + go.name + " " + named + " [" + string.Join(",", go.GetComponents<Component>().Select(c => c?.GetType().Name ?? "?")) + "]");
        }
        sb.AppendLine("# ObjectDB items");
        foreach (var go in ObjectDB.instance.m_items.Where(x => x != null).OrderBy(x => x.name, StringComparer.Ordinal))
        {
            // Each step of the chain may be null, so a prefab without an ItemDrop still prints,
            // with an empty name and 0 icons.
            var s = go.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
            // Names not in vanilla get a trailing star. The scene column compares the ObjectDB
            // entry with the scene prefab of the same name: "same" is the identical object, "NONE"
            // is no scene prefab, and "OTHER" is a different object.
            sb.AppendLine("item " + go.name + (vanilla.Contains(go.name) ? "" : " *") + " | " + (s?.m_name) + " | icons " + (s?.m_icons?.Length ?? 0)
                + " | table " + (s?.m_buildPieces != null ? s.m_buildPieces.name + ":" + string.Join(",", s.m_buildPieces.m_pieces.Select(x => x != null ? x.name : "null")) : "-")
                + " | scene " + (scene.GetPrefab(go.name) == go ? "same" : scene.GetPrefab(go.name) == null ? "NONE" : "OTHER"));
        }
        sb.AppendLine("# recipes");
        // A null requirement list is replaced by an empty array. Each requirement prints as
        // item:amount+amountPerLevel.
        foreach (var r in ObjectDB.instance.m_recipes.Where(x => x != null).OrderBy(x => x.name, StringComparer.Ordinal))
            sb.AppendLine("recipe " + r.name + " -> " + (r.m_item != null ? r.m_item.name : "null") + " x" + r.m_amount + " @" + (r.m_craftingStation != null ? r.m_craftingStation.name : "-") + "/" + r.m_minStationLevel + " " + (r.m_enabled ? "on" : "off") + " [" + string.Join(",", (r.m_resources ?? Array.Empty<Piece.Requirement>()).Select(q => (q?.m_resItem != null ? q.m_resItem.name : "null") + ":" + q?.m_amount + "+" + q?.m_amountPerLevel)) + "]");
    }

    /// <summary>Overlaps with other mods: our patches are everyone else's; other mods' patches are the ones on OUR methods.</summary>
    private static void Overlaps(StringBuilder sb)
    {
        sb.AppendLine("# patch overlaps with other mods");
        // Methods are sorted by type and method name so the report order is stable.
        foreach (var m in Harmony.GetAllPatchedMethods().OrderBy(x => x.DeclaringType?.Name + "." + x.Name, StringComparer.Ordinal))
        {
            var info = Harmony.GetPatchInfo(m);
            if (info == null) continue;
            // Owners are pooled from all four patch kinds, so an overlap counts whichever kind
            // either side used.
            var all = info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers).ToList();
            // Skips methods that this mod's Harmony id does not patch at all.
            if (!all.Any(x => x.owner == "prirazo.pathofselnotix")) continue;
            var others = all.Where(x => x.owner != "prirazo.pathofselnotix").Select(x => x.owner).Distinct().OrderBy(x => x, StringComparer.Ordinal).ToList();
            // A method patched only by this mod is not an overlap.
            if (others.Count == 0) continue;
            // An owner with the patch kinds it uses on this method.
            string who(string o) => o + " (" + string.Join("+", new[] { ("prefix", info.Prefixes), ("postfix", info.Postfixes), ("transpiler", info.Transpilers), ("finalizer", info.Finalizers) }
                .Where(k => k.Item2.Any(x => x.owner == o)).Select(k => k.Item1)) + ")";
            sb.AppendLine("overlap " + (m.DeclaringType?.Name + "." + m.Name) + " | PoV " + who("prirazo.pathofselnotix") + " | " + string.Join(", ", others.Select(who)));
        }
    }

    private static void Inventory(StringBuilder sb)
    {
        sb.AppendLine("# bag");
        // Items without a drop prefab sort under the empty string, so they come first. Custom data
        // is also sorted by key, which keeps the line the same across runs.
        foreach (var item in Player.m_localPlayer.GetInventory().GetAllItems().OrderBy(x => (x.m_dropPrefab != null ? x.m_dropPrefab.name : ""), StringComparer.Ordinal))
            sb.AppendLine("bag " + (item.m_dropPrefab != null ? item.m_dropPrefab.name : "NO-PREFAB:" + item.m_shared.m_name) + " x" + item.m_stack + " {" + string.Join(",", item.m_customData.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key + "=" + kv.Value)) + "}");
    }

    private static void Crate(Player p, StringBuilder sb)
    {
        var scene = ZNetScene.instance;
        // Runs the full pack-and-place round trip once for each of the two ship prefabs.
        foreach (string shipName in new[] { "VikingShip", "Karve" })
        {
            // Spawns the ship GbClear units ahead of the player, 1 unit above the ground there.
            Vector3 pos = p.transform.position + p.transform.forward * GbClear;
            pos.y = ZoneSystem.instance.GetGroundHeight(pos) + 1f;
            var ship = UnityEngine.Object.Instantiate(scene.GetPrefab(shipName), pos, Quaternion.identity);
            var piece = ship.GetComponent<Piece>();
            var wheel = ship.GetComponentInChildren<Ship>();
            var chest = ship.GetComponentInChildren<Container>();
            // Marks the player as the ship's builder before Pack is called.
            piece.SetCreator(p.GetPlayerID(), PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);

            /// <summary>Fill the hold and note every item in it before packing.</summary>
            var want = new List<string>();
            chest.GetInventory().AddItem("Wood", 37, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
            chest.GetInventory().AddItem("Stone", 12, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
            chest.GetInventory().AddItem("Resin", 5, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
            chest.GetInventory().AddItem("Coins", 250, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
            chest.GetInventory().AddItem("TrophyDeer", 1, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
            chest.GetInventory().AddItem("SwordBronze", 1, 3, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
            // Forces the container to store its inventory before the snapshot, so the expected
            // list matches what was saved.
            Traverse.Create(chest).Method("Save").GetValue();
            foreach (var item in chest.GetInventory().GetAllItems())
                want.Add(Line(item));
            // Sorting both lists ordinally makes the later comparison independent of slot order.
            want.Sort(StringComparer.Ordinal);

            // Calls the private static Pack. The crate is then looked up by its prefab name in the
            // player's bag rather than taken from Pack's return value.
            bool packed = Traverse.Create(typeof(ShipCrate)).Method("Pack", p, piece, wheel).GetValue<bool>();
            var crate = p.GetInventory().GetAllItems().FirstOrDefault(x => x.m_dropPrefab != null && x.m_dropPrefab.name == "PT_PackedShip_" + shipName);
            // "hold saved" is true only when the crate carries the pt.pack.hold custom-data key.
            sb.AppendLine("crate " + shipName + ": packed=" + packed + ", crate=" + (crate != null) + ", hold saved=" + (crate != null && crate.m_customData.ContainsKey("pt.pack.hold")));
            if (crate != null)
            {
                /// <summary>Place a new ship with the crate set as the one being placed, then compare its hold with what was packed.</summary>
                Vector3 at = pos + p.transform.right * 15f;
                at.y = ZoneSystem.instance.GetGroundHeight(at) + 1f;
                // The crate is set as the one being placed only around the Instantiate, then
                // cleared at once, so later ships spawn without it.
                Traverse.Create(typeof(ShipCrate)).Field("placing").SetValue(crate);
                var placed = UnityEngine.Object.Instantiate(scene.GetPrefab(shipName), at, Quaternion.identity);
                placed.GetComponent<Piece>().SetCreator(p.GetPlayerID(), PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
                Traverse.Create(typeof(ShipCrate)).Field("placing").SetValue(null);
                var got = placed.GetComponentInChildren<Container>().GetInventory().GetAllItems().Select(Line).ToList();
                got.Sort(StringComparer.Ordinal);
                // SequenceEqual on the sorted lists compares counts and every line. For example, a
                // lost coin stack shows as 6 -> 5 and DIFFERENT.
                bool same = want.SequenceEqual(got);
                sb.AppendLine("crate " + shipName + ": hold " + (same ? "SAME" : "DIFFERENT") + " (" + want.Count + " -> " + got.Count + ")");
                if (!same)
                {
                    foreach (var w in want) sb.AppendLine("  want " + w);
                    foreach (var w in got) sb.AppendLine("  got  " + w);
                }
                // Removes the crate from the bag once the check is done.
                p.GetInventory().RemoveItem(crate);
            }
        }
    }

    private static IEnumerator ZoomThenQuit(StringBuilder sb)
    {
        /// <summary>Both screens of the tree window, both zoom directions, then close and leave.</summary>
        TreeWindow.Ensure();
        var w = TreeWindow.Instance;
        // Runs the main screen first (false), then the craft screen (true).
        foreach (bool craft in new[] { false, true })
        {
            w.ToggleTree(craft);
            yield return new WaitForSecondsRealtime(3f);
            // i % 20 < 10 gives 10 steps of -3, then 10 of +3, twice over: 40 steps 0.15 s apart,
            // about 6 s per screen.
            for (int i = 0; i < 40; i++)
            {
                w.Zoom(i % 20 < 10 ? -3f : 3f);
                yield return new WaitForSecondsRealtime(0.15f);
            }
            sb.AppendLine("zoom " + (craft ? "craft" : "main") + " done");
            yield return new WaitForSecondsRealtime(2f);
        }
        // Closes the window only if it is still open, so the call does not reopen it.
        if (TreeWindow.IsOpen) w.Toggle();
        yield return new WaitForSecondsRealtime(3f);
        // The file is written only when Out is set. The application quits either way.
        if (!string.IsNullOrEmpty(Out)) File.WriteAllText(Out, sb.ToString());
        Say("zoom done, exiting");
        Application.Quit();
    }

    private static IEnumerator Chains(Player p)
    {
        var sb = new StringBuilder();
        var boars = new List<Character>();
        var boar = ZNetScene.instance.GetPrefab("Boar");
        for (int i = 0; i < 4; i++)
        {
            // The boars sit in two rows 4 and 6 units ahead, depending on whether i is even or
            // odd. Sideways offsets are (i - 1.5) × 1.8: -2.7, -0.9, 0.9 and 2.7.
            var spot = p.transform.position + p.transform.forward * (4f + i % 2 * 2f) + p.transform.right * (i - 1.5f) * 1.8f;
            boars.Add(UnityEngine.Object.Instantiate(boar, spot, Quaternion.identity).GetComponent<Character>());
        }
        // Gives the spawned boars time to initialize before status effects and health are set.
        yield return new WaitForSecondsRealtime(1.5f);
        // Boars 0 to 2 get the wet status and boar 3 stays dry.
        for (int i = 0; i < 3; i++) boars[i].GetSEMan().AddStatusEffect(SEMan.s_statusEffectWet, true, 0, 0f, -1);
        // 500 health keeps a 20-point lightning hit from killing any boar, so the remaining health
        // shows which ones the chain reached.
        foreach (var b in boars) { b.SetMaxHealth(500f); b.SetHealth(500f); }
        yield return new WaitForSecondsRealtime(0.5f);
        /// <summary>A real Player.Damage with m_lightning on the first boar, with the chain chance forced to certain.</summary>
        LightningChain.TestChance = 1f;
        var hit = new HitData();
        hit.m_damage.m_lightning = 20f;
        hit.m_point = boars[0].GetCenterPoint();
        hit.m_hitType = HitData.HitType.PlayerHit;
        // The player is set as the attacker, so the hit counts as the player's.
        hit.SetAttacker((Character)p);
        boars[0].Damage(hit);
        yield return new WaitForSecondsRealtime(2.5f);
        // Sets the forced chance back to 0 once the chain has had 2.5 s to play out.
        LightningChain.TestChance = 0f;
        sb.AppendLine("radius " + LightningChain.Radius(Progress.Current?.Stats) + " m");
        for (int i = 0; i < boars.Count; i++)
            sb.AppendLine("boar" + i + (i < 3 ? " wet" : " dry") + ": " + (boars[i] != null ? boars[i].GetHealth().ToString("0") : "dead") + "/500");
        foreach (var b in boars) if (b != null) ZNetScene.instance.Destroy(b.gameObject);
        if (!string.IsNullOrEmpty(Out)) File.WriteAllText(Out, sb.ToString());
        Say("inventory written: " + Out);
        Application.Quit();
    }

    private static IEnumerator Hold()
    {
        // Falls back to a default sentinel name when Arg is empty. The file is looked for in the
        // config folder.
        string sentinel = string.IsNullOrEmpty(Arg) ? "veq-selftest.txt" : Arg;
        string flag = Path.Combine(Paths.ConfigPath, sentinel);
        // Hard limit of 900 s (15 minutes) on the wait.
        float end = Time.realtimeSinceStartup + 900f;
        while (File.Exists(flag) && Time.realtimeSinceStartup < end) yield return new WaitForSecondsRealtime(1f);
        // "timeout" means the file was still present when the limit ran out, and "done" means it
        // had been removed.
        if (!string.IsNullOrEmpty(Out)) File.WriteAllText(Out, File.Exists(flag) ? "timeout\n" : "done\n");
        Say("inventory written: " + Out);
        Application.Quit();
    }

    private static IEnumerator Chests(Player p)
    {
        var sb = new StringBuilder();
        // A set gives fast lookups of the chest-only item names.
        var only = new HashSet<string>(WorldChests.ChestOnlyNames);
        sb.AppendLine("chest-only: " + string.Join(", ", only.OrderBy(x => x)));
        // Randomize is private. When it cannot be found, the reroll step below is skipped.
        var randomize = AccessTools.Method(typeof(WorldChests), "Randomize");
        foreach (var prefab in ZNetScene.instance.m_prefabs)
        {
            var container = prefab != null ? prefab.GetComponent<Container>() : null;
            // Only networked containers that have a default drop table are tested.
            if (container?.m_defaultItems?.m_drops == null || prefab.GetComponent<ZNetView>() == null) continue;
            // Keeps the table entries whose item is chest-only. A name listed twice stays twice
            // here, and Distinct is applied where it is printed.
            var rare = container.m_defaultItems.m_drops.Where(d => d.m_item != null && only.Contains(d.m_item.name)).Select(d => d.m_item.name).ToList();
            if (rare.Count == 0) continue;
            // @with counts the chests that held at least one chest-only item. got counts each such
            // item stack by name.
            int spawns = 40, @with = 0;
            var got = new Dictionary<string, int>();
            for (int i = 0; i < spawns; i++)
            {
                // Spawns 50 units up, 6 ahead of the player, to keep the test chests apart from
                // the ground.
                var go = UnityEngine.Object.Instantiate(prefab, p.transform.position + p.transform.forward * 6f + Vector3.up * 50f, Quaternion.identity);
                // Waits one frame so the new object finishes starting up before its inventory is
                // read.
                yield return null;
                var c = go.GetComponent<Container>();
                bool hit = false;
                if (c != null) foreach (var item in c.GetInventory().GetAllItems())
                    if (item.m_dropPrefab != null && only.Contains(item.m_dropPrefab.name)) { hit = true; got[item.m_dropPrefab.name] = (got.TryGetValue(item.m_dropPrefab.name, out var v) ? v : 0) + 1; }
                if (hit) @with++;
                var view = go.GetComponent<ZNetView>();
                // Networked objects go through ZNetScene.Destroy, and anything without a valid
                // view through a plain Unity Destroy.
                if (view != null && view.IsValid()) ZNetScene.instance.Destroy(go); else UnityEngine.Object.Destroy(go);
            }
            sb.AppendLine("spawn " + prefab.name + " (table has " + string.Join(", ", rare.Distinct()) + "): " + @with + "/" + spawns + " chests kept them; " + string.Join(", ", got.Select(kv => kv.Key + " x" + kv.Value)));

            /// <summary>One more chest, holding only its rare drops and some wood, rerolled by WorldChests.Randomize.</summary>
            var again = UnityEngine.Object.Instantiate(prefab, p.transform.position + p.transform.forward * 6f + Vector3.up * 50f, Quaternion.identity);
            yield return null;
            var box = again.GetComponent<Container>();
            if (box != null && randomize != null)
            {
                var inv = box.GetInventory();
                // The chest is emptied and then refilled with exactly one of each rare item plus
                // 10 wood, so the result shows which rare items survive the reroll.
                inv.RemoveAll();
                foreach (var rareName in rare.Distinct()) inv.AddItem(ZNetScene.instance.GetPrefab(rareName), 1);
                inv.AddItem(ZNetScene.instance.GetPrefab("Wood"), 10);
                // Randomize is static, hence the null target.
                randomize.Invoke(null, new object[] { box });
                var left = inv.GetAllItems().Where(x => x.m_dropPrefab != null).Select(x => x.m_dropPrefab.name).ToList();
                // A rare item counts as lost when no stack with its prefab name remains.
                var lost = rare.Distinct().Where(n => !left.Contains(n)).ToList();
                sb.AppendLine("reroll " + prefab.name + ": " + (lost.Count == 0 ? "KEPT all" : "LOST " + string.Join(", ", lost)) + " | now: " + string.Join(", ", left));
            }
            var againView = again.GetComponent<ZNetView>();
            // The reroll chest is removed the same way as the test spawns.
            if (againView != null && againView.IsValid()) ZNetScene.instance.Destroy(again); else UnityEngine.Object.Destroy(again);
        }

        if (!string.IsNullOrEmpty(Out)) File.WriteAllText(Out, sb.ToString());
        Say("inventory written: " + Out);
        Application.Quit();
    }
}
