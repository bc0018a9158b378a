/*
 * Coroutines that drive a running game session to check the plugin and record what they see. The
 * checks count chest-only loot in spawned chests, photograph notices, HUD windows and a levelled
 * enemy, mount saddled animals, and list the creatures inside Deep North locations and dungeon
 * rooms. They share the Out path, used as the report file or the screenshot base name, and the Arg
 * filter. Say writes to the plugin log. Settle waits until the local player has been steady for a
 * while. Every routine except AdminNorth1024Step ends by quitting the application, so each run
 * performs a single check.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Самопроверка: плагин сам показывает окна, фотографирует их и закрывает
    // клиента.
    public static partial class SelfTest
    {
        /// <summary>
        /// For every networked prefab whose Container drop table names a chest-only item, spawns 40
        /// copies and counts how many kept such an item. It then empties one more copy, seeds it
        /// with those items and calls WorldChests.Randomize on it. The report line reads, for
        /// example, "12/40 chests kept them", followed by a per-item tally.
        /// </summary>
        private static IEnumerator Chests(Player p)
        {
            var sb = new StringBuilder();
            // A set makes the per-item membership checks cheap; the sorted copy only keeps the
            // report order stable.
            var only = new HashSet<string>(WorldChests.ChestOnlyNames);
            sb.AppendLine("chest-only: " + string.Join(", ", only.OrderBy(x => x)));
            // Randomize is looked up by name through reflection, so a null result silently skips
            // the reroll part for every prefab.
            var randomize = AccessTools.Method(typeof(WorldChests), "Randomize");
            foreach (var prefab in ZNetScene.instance.m_prefabs)
            {
                var cont = prefab != null ? prefab.GetComponent<Container>() : null;
                // Prefabs without a ZNetView are skipped along with those lacking a drop table.
                if (cont?.m_defaultItems?.m_drops == null || prefab.GetComponent<ZNetView>() == null) continue;
                var rare = cont.m_defaultItems.m_drops.Where(d => d.m_item != null && only.Contains(d.m_item.name))
                    .Select(d => d.m_item.name).ToList();
                if (rare.Count == 0) continue;
                const int spawns = 40;
                int with = 0;
                var got = new Dictionary<string, int>();
                for (int i = 0; i < spawns; i++)
                {
                    var go = UnityEngine.Object.Instantiate(prefab,
                        p.transform.position + p.transform.forward * 6f + Vector3.up * 50f,
                        Quaternion.identity);
                    // The spawned chest gets a frame before its inventory is read.
                    yield return null;
                    var c = go.GetComponent<Container>();
                    bool has = false;
                    if (c != null)
                        foreach (var it in c.GetInventory().GetAllItems())
                            if (it.m_dropPrefab != null && only.Contains(it.m_dropPrefab.name))
                            {
                                has = true;
                                // The tally counts each matching inventory entry, so one chest
                                // holding two different rare items adds to both names, while
                                // `with` rises only once for that chest.
                                got[it.m_dropPrefab.name] = (got.TryGetValue(it.m_dropPrefab.name, out var n) ? n : 0) + 1;
                            }
                    if (has) with++;
                    var nv = go.GetComponent<ZNetView>();
                    // Networked objects are removed through ZNetScene; anything without a valid
                    // view falls back to a plain Unity destroy.
                    if (nv != null && nv.IsValid()) ZNetScene.instance.Destroy(go);
                    else UnityEngine.Object.Destroy(go);
                }
                sb.AppendLine($"spawn {prefab.name} (table has " + string.Join(", ", rare.Distinct()) + $"): {with}/{spawns} chests kept them; " +
                              string.Join(", ", got.Select(kv => $"{kv.Key} x{kv.Value}")));
                // Reroll an emptied copy: no rare gear may remain.
                var test = UnityEngine.Object.Instantiate(prefab,
                    p.transform.position + p.transform.forward * 6f + Vector3.up * 50f, Quaternion.identity);
                yield return null;
                var chest = test.GetComponent<Container>();
                if (chest != null && randomize != null)
                {
                    var inv = chest.GetInventory();
                    inv.RemoveAll();
                    // One of each distinct rare item plus 10 Wood go in, so afterwards the report
                    // can say which rare names vanished and what the chest now holds.
                    foreach (var n in rare.Distinct()) inv.AddItem(ZNetScene.instance.GetPrefab(n), 1);
                    inv.AddItem(ZNetScene.instance.GetPrefab("Wood"), 10);
                    randomize.Invoke(null, new object[] { chest });
                    var left = inv.GetAllItems().Where(x => x.m_dropPrefab != null)
                        .Select(x => x.m_dropPrefab.name).ToList();
                    // An item counts as lost when no entry in the rerolled inventory has its drop
                    // prefab name.
                    var lost = rare.Distinct().Where(n => !left.Contains(n)).ToList();
                    sb.AppendLine($"reroll {prefab.name}: " + (lost.Count == 0 ? "KEPT all" : "LOST " + string.Join(", ", lost)) +
                                  " | now: " + string.Join(", ", left));
                }
                var tnv = test.GetComponent<ZNetView>();
                if (tnv != null && tnv.IsValid()) ZNetScene.instance.Destroy(test);
                else UnityEngine.Object.Destroy(test);
            }
            // The report is written only when Out is set, but the log message is printed either
            // way.
            if (!string.IsNullOrEmpty(Out)) File.WriteAllText(Out, sb.ToString());
            Say("опись записана: " + Out);
            Application.Quit();
        }

        /// <summary>
        /// Shows four notices through RuneReveal and photographs each one twice, at 1 s and at 3.6
        /// s, then waits another 4 s. Each notice therefore takes 7.6 real seconds, about 30 s for
        /// all four. Files are named like "pov-shot-notice-0a.png" when Out is empty.
        /// </summary>
        private static IEnumerator Notices()
        {
            string bas = string.IsNullOrEmpty(Out) ? Path.Combine(Paths.ConfigPath, "pov-shot") : Out;
            // The first and last entries are the same text; the middle two mix Latin diacritics
            // and Cyrillic.
            string[] texts = { "Night: +25% experience",
                               "The Quick Brown Fox Jumps Over The Lazy Dog 0123456789 — ÀÉÎÕÜ ÇÑ ÆØÅ ß",
                               "Ночь: +25% опыта · Ёжик в тумане щупает съёженный хвост",
                               "Night: +25% experience" };
            for (int i = 0; i < texts.Length; i++)
            {
                PassiveTree.UI.RuneReveal.Show(texts[i]);
                // Realtime waits keep the timing independent of the game's time scale.
                yield return new WaitForSecondsRealtime(1f);   // mid punch-in
                ScreenCapture.CaptureScreenshot(bas + $"-notice-{i}a.png");
                yield return new WaitForSecondsRealtime(2.6f); // settled headline
                ScreenCapture.CaptureScreenshot(bas + $"-notice-{i}b.png");
                yield return new WaitForSecondsRealtime(4f);   // finish itself
            }
            Say("вести показаны");
            Application.Quit();
        }

        /// <summary>
        /// Captures the bare HUD, the open inventory, the passive tree window and a level-3 Boar in
        /// turn. Each capture is separated by fixed realtime pauses so the windows finish opening
        /// or closing first.
        /// </summary>
        private static IEnumerator Shots()
        {
            string bas = string.IsNullOrEmpty(Out) ? Path.Combine(Paths.ConfigPath, "pov-shot") : Out;
            yield return new WaitForSecondsRealtime(2.0f);
            ScreenCapture.CaptureScreenshot(bas + "-hud.png");
            yield return new WaitForSecondsRealtime(2.0f);
            InventoryGui.instance?.Show(null);
            yield return new WaitForSecondsRealtime(2.0f);
            ScreenCapture.CaptureScreenshot(bas + "-inventory.png");
            yield return new WaitForSecondsRealtime(2.0f);
            InventoryGui.instance?.Hide();
            yield return new WaitForSecondsRealtime(1.0f);

            UI.TreeWindow.Ensure();
            UI.TreeWindow.Instance.ToggleTree(false);
            yield return new WaitForSecondsRealtime(3.0f);
            ScreenCapture.CaptureScreenshot(bas + "-tree.png");
            yield return new WaitForSecondsRealtime(2.0f);
            // The tree is closed only if it is still open, so Toggle does not reopen it.
            if (UI.TreeWindow.IsOpen)
                UI.TreeWindow.Instance.Toggle();

            var boarPrefab = ZNetScene.instance.GetPrefab("Boar");
            var self = Player.m_localPlayer;
            // The enemy shot is skipped when the Boar prefab or the local player is missing.
            if (boarPrefab != null && self != null)
            {
                var pos = self.transform.position + self.transform.forward * 4f;
                // The Boar is set 0.5 above the ground height at a point 4 units ahead.
                pos.y = ZoneSystem.instance.GetGroundHeight(pos) + 0.5f;
                var go = UnityEngine.Object.Instantiate(boarPrefab, pos, Quaternion.identity);
                var ch = go.GetComponent<Character>();
                if (ch != null) ch.SetLevel(3);
                yield return new WaitForSecondsRealtime(3.0f);
                ScreenCapture.CaptureScreenshot(bas + "-enemy.png");
                yield return new WaitForSecondsRealtime(2.0f);
            }
            Say("снимки сделаны");
            Application.Quit();
        }

        private static MonoBehaviour Host => ZNetScene.instance;

        /// <summary>
        /// Polls every 0.5 s and restarts a 6 s timer whenever there is no local player, the player
        /// object changed, or it is in the intro or teleporting. It returns only after more than 6
        /// s of the same steady player, and keeps looping if that never happens.
        /// </summary>
        private static IEnumerator Settle()
        {
            Player last = null;
            float since = Time.realtimeSinceStartup;
            while (true)
            {
                var p = Player.m_localPlayer;
                if (p == null || p != last || p.InIntro() || p.IsTeleporting())
                    { last = p; since = Time.realtimeSinceStartup; }
                else if (Time.realtimeSinceStartup - since > 6f) yield break;
                yield return new WaitForSecondsRealtime(0.5f);
            }
        }

        // Sit proof: every strapped animal in the catalog gets a working saddle
        // in front of the player, the driver mounts it with the game's own
        // Interact, and the shot shows rider+animal — then the state is read
        // back: the bone the saddle hangs on, the saddle and the player relative
        // to the animal, its capsule and scale. One run covers all of them;
        // names outside the catalog are ignored.
        private static IEnumerator Rides()
        {
            var bas = string.IsNullOrEmpty(Out) ? Path.Combine(Paths.ConfigPath, "pov-shot") : Out;
            yield return Settle();
            var p = Player.m_localPlayer;
            var kinds = new List<string>();
            foreach (var go in ZNetScene.instance.m_prefabs)
                if (go != null && go.transform.Find("PT_AnySaddle") != null) kinds.Add(go.name);
            if (!string.IsNullOrEmpty(Arg))
                kinds = kinds.FindAll(k => Arg.Split(',').Contains(k));
            Say("посадка: " + kinds.Count + " зверей: " + string.Join(",", kinds));
            p.SetGodMode(true); // a saddle mid-air must not kill the run
            foreach (var kind in kinds)
            {
                var prefab = ZNetScene.instance.GetPrefab(kind);
                if (prefab == null) continue;
                var at = p.transform.position + p.transform.forward * 4f;
                at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.3f;
                var go = UnityEngine.Object.Instantiate(prefab, at,
                    Quaternion.LookRotation(p.transform.right));
                var tame = go.GetComponent<Tameable>();
                // Prefabs without a Tameable cannot be saddled and are dropped with a plain
                // destroy.
                if (tame == null) { UnityEngine.Object.Destroy(go); continue; }
                tame.Tame(); // the tamed graphics carry the harness bones
                yield return new WaitForSecondsRealtime(1.5f);
                if (tame.m_saddle == null)
                {
                    Say(kind + ": нет седла");
                    ZNetScene.instance.Destroy(go);
                    continue;
                }
                // The saddle is added through the same RPC name the game uses, then mounted
                // through the saddle's Interact with the player as user.
                tame.m_nview.InvokeRPC("AddSaddle");
                yield return new WaitForSecondsRealtime(1.0f);
                tame.m_saddle.Interact(p, false, false);
                yield return new WaitForSecondsRealtime(2.5f);
                // The player's view is turned 90° about the vertical from the animal's heading, so
                // the shot looks at the rider from the side.
                p.SetLookDir(Quaternion.Euler(0f, 90f, 0f) * go.transform.forward);
                yield return new WaitForSecondsRealtime(1.5f); // let the heading settle
                var attach = tame.m_saddle.m_attachPoint;
                var root = go.transform;
                // Positions are converted into the animal's local space, so the logged saddle and
                // player offsets do not depend on where the animal was spawned.
                Vector3 Rel(Vector3 world) => root.InverseTransformPoint(world);
                var capsule = go.GetComponent<CapsuleCollider>();
                Say("посадка " + kind + ": кость " + (attach != null && attach.parent != null ? attach.parent.name : "-")
                    + " седло " + (attach != null ? Rel(attach.position).ToString("F2") : "-")
                    + " игрок " + Rel(p.transform.position).ToString("F2")
                    + " капсула " + (capsule != null
                        ? capsule.center.ToString("F2") + " h" + capsule.height.ToString("F2") + " r" + capsule.radius.ToString("F2")
                        : "-")
                    + " масштаб " + root.localScale.x.ToString("F2")
                    + " верхом " + p.IsRiding());
                ScreenCapture.CaptureScreenshot(bas + "-" + kind + ".png");
                yield return new WaitForSecondsRealtime(1.5f);
                // Release exactly like E — AttachStop from the game, not a
                // synthetic transform edit.
                p.AttachStop();
                yield return new WaitForSecondsRealtime(1.0f);
                ZNetScene.instance.Destroy(go);
                yield return new WaitForSecondsRealtime(0.5f);
            }
            Say("посадка снята");
            Application.Quit();
        }

        /// <summary>
        /// Builds one summary string for an item: drop prefab name, or the shared name when there
        /// is none, then stack, quality, grid cell, crafter and whole-number durability.
        /// </summary>
        private static string Line(ItemDrop.ItemData it)
        {
            return (it.m_dropPrefab != null ? it.m_dropPrefab.name : it.m_shared.m_name)
                + " x" + it.m_stack + " q" + it.m_quality
                + " @" + it.m_gridPos.x + "," + it.m_gridPos.y
                + " by " + it.m_crafterName + " dur " + it.m_durability.ToString("0");
        }

        private static void Say(string s)
        {
            Plugin.Log?.LogInfo("[Самопроверка] " + s);
        }

        /// <summary>
        /// Shaped as a Harmony prefix. For the "Attack" input it returns false with __result set to
        /// testLinkHeld, so the original is skipped. Any other input name returns true and lets the
        /// original run.
        /// </summary>
        private static bool LinkInput1024(string __0, ref bool __result)
        {
            if (__0 != "Attack") return true;
            __result = testLinkHeld;
            return false;
        }

        private static IEnumerator AdminNorth1024Step(Player p)
        {
            Clear(p);
            Rows(Array.Empty<Mod>());
            yield return ToArena(p);
            var fwd = RcOpen(p, 16f);
            RcLook(p, fwd);
            yield return W(0.4f);
            foreach (var kind in new[] { "FrostWisp", "Frysling", "Ghost", "Ghost_sleeping", "Ghost_old", "ShadowPerson", "TrainingDummy" })
            {
                // Each creature spawns 5 units ahead, facing back toward the player.
                var c = RcSpawn(kind, p.transform.position + fwd * 5f, -fwd);
                if (c == null) continue;
                var ai = c.GetComponent<BaseAI>();
                // Turning off the BaseAI keeps the creature from moving or acting before its shot.
                if (ai != null) ai.enabled = false;
                RcLook(p, RcFlat(c.transform.position - p.transform.position));
                yield return Shot("north-" + kind, 1f);
                ZNetScene.instance.Destroy(c.gameObject);
                yield return W(0.2f);
            }
            foreach (var prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null) continue;
                // Inactive children are included, and the prefab's own root Character is excluded,
                // so only Characters nested deeper are reported.
                foreach (var ch in prefab.GetComponentsInChildren<Character>(true))
                    if (ch.gameObject != prefab)
                        Line("  north nested prefab " + prefab.name + ": " + ch.name + AgComma + ch.m_name + AgComma + ch.m_faction);
            }
            int places = 0;
            int actors = 0;
            foreach (var loc in ZoneSystem.instance.m_locations)
            {
                // m_biome is read through reflection; a location type without that field is
                // skipped.
                var biomeField = AccessTools.Field(loc.GetType(), "m_biome");
                if (biomeField == null
                    || ((Heightmap.Biome)biomeField.GetValue(loc) & Heightmap.Biome.DeepNorth) == 0
                    || !loc.m_prefab.IsValid) continue;
                bool loaded = loc.m_prefab.IsLoaded;
                try
                {
                    // Assets are loaded only when not already loaded, and the finally block
                    // releases only what this loop loaded. A `continue` on a null asset still
                    // passes through that release.
                    if (!loaded) loc.m_prefab.Load();
                    var asset = loc.m_prefab.Asset;
                    if (asset == null) continue;
                    places++;
                    Line("  north location " + loc.m_prefabName + ", scripts " + string.Join(",",
                        asset.GetComponentsInChildren<MonoBehaviour>(true).Where(x => x != null)
                            .Select(x => x.GetType().Name).Distinct()));
                    foreach (var actor in asset.GetComponentsInChildren<Character>(true))
                    {
                        actors++;
                        Line(string.Format("  t1730 location {0}, actor {1}, name {2}, faction {3}, components {4}",
                            loc.m_prefabName, actor.name, actor.m_name, actor.m_faction,
                            string.Join(",", actor.GetComponents<Component>().Where(x => x != null).Select(x => x.GetType().Name))));
                    }
                    foreach (var comp in asset.GetComponentsInChildren<Component>(true))
                    {
                        // Spawners are found by type name containing "Spawn"; public GameObject
                        // fields pointing at a Character prefab are reported.
                        if (comp == null || !comp.GetType().Name.Contains("Spawn")) continue;
                        foreach (var field in comp.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
                        {
                            if (field.FieldType != typeof(GameObject)) continue;
                            var spawned = field.GetValue(comp) as GameObject;
                            if (spawned == null || spawned.GetComponent<Character>() == null) continue;
                            Line("  t1730 location " + loc.m_prefabName + ", spawner " + comp.GetType().Name + "." + field.Name + ": " + spawned.name);
                        }
                    }
                }
                finally
                {
                    if (!loaded) loc.m_prefab.Release();
                }
                // One location per frame spreads the loading over many frames.
                yield return null;
            }
            // Every room from DungeonDB is scanned, with the same load-and-release pairing as the
            // locations and no biome check.
            foreach (var room in DungeonDB.GetRooms())
            {
                if (room == null) continue;
                bool roomLoaded = room.m_prefab.IsLoaded;
                try
                {
                    if (!roomLoaded) room.m_prefab.Load();
                    var asset = room.m_prefab.Asset;
                    if (asset == null) continue;
                    foreach (var actor in asset.GetComponentsInChildren<Character>(true))
                        Line("  north room actor " + room.m_prefab.Name + ": " + actor.name + AgComma + actor.m_name
                            + ", faction " + actor.m_faction + ", hp " + actor.m_health + ", components "
                            + string.Join(",", actor.GetComponents<Component>().Where(x => x != null).Select(x => x.GetType().Name)));
                    foreach (var spawner in asset.GetComponentsInChildren<CreatureSpawner>(true))
                        if (spawner.m_creaturePrefab != null)
                            Line("  north room spawn " + room.m_prefab.Name + ": " + spawner.m_creaturePrefab.name);
                }
                finally
                {
                    if (!roomLoaded) room.m_prefab.Release();
                }
                yield return null;
            }
            // places counts only locations whose asset loaded, and actors counts the Characters
            // embedded in them.
            Line(string.Format("  adminnorth1024: inspected {0} northern locations, {1} embedded actors", places, actors));
            Line("  adminnorth1024: OK");
        }
    }
}
