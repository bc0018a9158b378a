/*
 * Automated in-game checks that write screenshots and trace lines, then quit the game. Notices and
 * Shots time their frames with real-time waits and build file names from Out, or from a "pov-shot"
 * base in the BepInEx config folder when Out is empty. Rides first waits for Settle, then mounts
 * each prefab that carries a PT_AnySaddle child in turn: spawn, tame, saddle, ride, log, capture,
 * dismount, remove. AdminNorth1024Step spawns and shoots a fixed list of creatures, then walks
 * prefabs, DeepNorth locations and dungeon rooms. It loads each asset only when it is not already
 * loaded and releases only what it loaded itself.
 */
namespace PassiveTree
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Collections;
    using System.Collections.Generic;
    using System.Reflection;
    using BepInEx;
    using HarmonyLib;
    using Jotunn.Managers;
    using PassiveTree.UI;
    using UnityEngine;
    using UnityEngine.UI;
    using Object = UnityEngine.Object;

    public static partial class SelfTest
    {
        // t1435 notice screenshots: visual check of the actually-rendered rune-reveal (forced-color
        // TMP fix), since atlas reports cannot show pixels. Frame briefly as it fades and once past
        // fade: docs/dev/multi-test.sh posnotice.

        /// <summary>Displays one notice text by the same call the live paths use, then takes readable and fading frames.</summary>
        /// <returns>The self-test coroutine.</returns>
        private static IEnumerator Notices()
        {
            // Every capture below shares this base, so each text gets an "a" and a "b" frame, for
            // example base-notice-0a.png and base-notice-0b.png.
            string bas = string.IsNullOrEmpty(Out) ? Path.Combine(Paths.ConfigPath, "pov-shot") : Out;
            // The first and last texts are the same, so the last entry checks a repeat showing of
            // a notice that appeared earlier in the run.
            string[] texts = { "Night: +25% experience", "The Quick Brown Fox Jumps Over The Lazy Dog 0123456789 — ÀÉÎÕÜ ÇÑ ÆØÅ ß", "Ночь: +25% опыта · Ёжик в тумане щупает съёженный хвост", "Night: +25% experience" };
            for (int i = 0; i < texts.Length; i++)
            {
                // The notice is shown by the same call the live paths use, so the frames show what
                // players see.
                PassiveTree.UI.RuneReveal.Show(texts[i]);
                yield return new WaitForSecondsRealtime(1f);
                ScreenCapture.CaptureScreenshot(bas + "-notice-" + i + "a.png");
                yield return new WaitForSecondsRealtime(2.6f);  // t+3.6: faded, rune seed still live
                ScreenCapture.CaptureScreenshot(bas + "-notice-" + i + "b.png");
                // Each text takes 1 + 2.6 + 4 = 7.6 s, so the four texts take about 30 s before
                // the quit.
                yield return new WaitForSecondsRealtime(4f);    // second round: fresh runes ride the next notice
            }

            // The game quits right after this line, so nothing runs after the last frame.
            Say("notices shown");
            UnityEngine.Application.Quit();
        }

        /// <summary>Captures menu screenshots from a normal boot: HUD, inventory, tree window, and a nearby enemy.</summary>
        /// <returns>The self-test coroutine.</returns>
        private static IEnumerator Shots()
        {
            // Same file-name base as Notices, with fixed suffixes per view.
            string bas = string.IsNullOrEmpty(Out) ? Path.Combine(Paths.ConfigPath, "pov-shot") : Out;
            yield return new WaitForSecondsRealtime(2f);
            ScreenCapture.CaptureScreenshot(bas + "-hud.png");
            yield return new WaitForSecondsRealtime(2f);
            // The null-conditional skips the show and the matching hide when no inventory GUI
            // exists, and the capture is still taken.
            InventoryGui.instance?.Show(null, 1);
            yield return new WaitForSecondsRealtime(2f);
            ScreenCapture.CaptureScreenshot(bas + "-inventory.png");
            yield return new WaitForSecondsRealtime(2f);
            InventoryGui.instance?.Hide();
            yield return new WaitForSecondsRealtime(1f);
            // Ensure comes before Instance is used, so the window exists before ToggleTree runs.
            TreeWindow.Ensure();
            TreeWindow.Instance.ToggleTree(false);
            yield return new WaitForSecondsRealtime(3f);
            ScreenCapture.CaptureScreenshot(bas + "-tree.png");
            yield return new WaitForSecondsRealtime(2f);
            // The tree window is closed only if it is open, because Toggle would otherwise open
            // it.
            if (TreeWindow.IsOpen)
            {
                TreeWindow.Instance.Toggle();
            }

            // t1430: a level-3 named enemy up close — banner + heart-fill.
            var boarA = ZNetScene.instance.GetPrefab("Boar");
            var plA = Player.m_localPlayer;
            if (boarA != null && plA != null)
            {
                // The spawn point is 4 m along the player's facing, then lifted to 0.5 m above the
                // ground there so the boar does not start inside the terrain.
                var spA = plA.transform.position + (plA.transform.forward * 4f);
                spA.y = ZoneSystem.instance.GetGroundHeight(spA) + 0.5f;
                var boarGo = Object.Instantiate(boarA, spA, Quaternion.identity);
                var boarCh = boarGo.GetComponent<Character>();
                // Level 3 is set so the capture shows a higher-level enemy; if the prefab has no
                // Character, the boar stays at its default level.
                boarCh?.SetLevel(3);
                yield return new WaitForSecondsRealtime(3f);
                ScreenCapture.CaptureScreenshot(bas + "-enemy.png");
                yield return new WaitForSecondsRealtime(2f);
            }

            Say("screenshots taken");
            UnityEngine.Application.Quit();
        }

        /// <summary>Coroutine carrier for the t1769 scripted probe: anchors on ZNetScene (alive for the whole run).</summary>
        private static MonoBehaviour Host => ZNetScene.instance;

        // Waits until the same local player has been present, out of the intro and not teleporting,
        // for a few seconds before mounting a real tame and reading pose facts.
        private static IEnumerator Settle()
        {
            // Any change of player object counts as unsettled, so a respawn restarts the wait.
            Player last = null;
            float since = Time.realtimeSinceStartup;
            while (true)
            {
                Player p = Player.m_localPlayer;
                // A null, new, intro-bound or teleporting player resets the timer.
                if (p == null || p != last || p.InIntro() || p.IsTeleporting())
                {
                    last = p;
                    since = Time.realtimeSinceStartup;
                }
                else if (Time.realtimeSinceStartup - since > 6f)
                {
                    yield break;
                }

                yield return new WaitForSecondsRealtime(0.5f);
            }
        }

        // Build-184 t1724/K: a real-mount pass per saddle-ready animal — find candidates WITHOUT
        // instantiating, then spawn-tame-saddle each over the ground ray. Fact named `mount` per
        // animal (saddle bone, saddle and player offsets, capsule, scale, riding).
        private static IEnumerator Rides()
        {
            string bas = string.IsNullOrEmpty(Out) ? Path.Combine(Paths.ConfigPath, "pov-shot") : Out;
            // Yielding the nested iterator makes Rides wait until Settle ends, so p below is the
            // settled local player.
            yield return Settle();
            Player p = Player.m_localPlayer;
            List<string> targets = new List<string>();
            foreach (GameObject go in ZNetScene.instance.m_prefabs)
            {
                // Candidates are found by the PT_AnySaddle child on the stored prefab, so no
                // animal is spawned just to test it.
                if (go != null && go.transform.Find("PT_AnySaddle") != null)
                {
                    targets.Add(go.name);
                }
            }

            if (!string.IsNullOrEmpty(Arg))
            {
                // Arg is read as a comma-separated list of exact prefab names, and order follows
                // the prefab list. For example, "Lox,Boar" keeps only those two, and an unknown
                // name matches nothing.
                targets = targets.FindAll(k => Arg.Split(',').Contains(k));
            }

            Say("mount: " + targets.Count + " animals: " + string.Join(",", targets));
            // God mode keeps the player unharmed while tamed animals are spawned, mounted and
            // removed.
            p.SetGodMode(true);
            foreach (string kind in targets)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(kind);
                if (prefab == null)
                {
                    continue;
                }

                // Ground ray at 4 m: the prefab actually Instantiates here, so its components are
                // live when they register.
                Vector3 place = p.transform.position + (p.transform.forward * 4f);
                place.y = ZoneSystem.instance.GetGroundHeight(place) + ArenaBumpsMax;
                // The animal is turned to face the player's right, so the player sees it from the
                // side.
                GameObject go = Object.Instantiate(prefab, place, Quaternion.LookRotation(p.transform.right));
                Tameable tam = go.GetComponent<Tameable>();
                // A prefab without Tameable cannot be tamed or saddled, so it is removed at once.
                if (tam == null)
                {
                    Object.Destroy(go);
                    continue;
                }

                tam.Tame();
                yield return new WaitForSecondsRealtime(1.5f);
                // If the saddle is still null 1.5 s after Tame, the animal is logged as having no
                // saddle and removed.
                if (tam.m_saddle == null)
                {
                    Say(kind + ": no saddle");
                    ZNetScene.instance.Destroy(go);
                    continue;
                }

                // The saddle is added through the network view's RPC before the saddle is used.
                tam.m_nview.InvokeRPC("AddSaddle");
                yield return new WaitForSecondsRealtime(1f);
                // The player uses the saddle to mount, and the 2.5 s wait lets the ride begin
                // before the pose is read.
                tam.m_saddle.Interact(p, false, false);
                yield return new WaitForSecondsRealtime(2.5f);

                // Face it, then capture.
                p.SetLookDir(Quaternion.Euler(0f, 90f, 0f) * go.transform.forward, 0f);
                yield return new WaitForSecondsRealtime(1.5f);
                Transform bone = tam.m_saddle.m_attachPoint;
                // A world position in the animal's own frame.
                Vector3 local(Vector3 w, ref MountReach f) => f.root.InverseTransformPoint(w);
                MountReach fit = new MountReach { root = go.transform };
                CapsuleCollider cap = go.GetComponent<CapsuleCollider>();
                // One trace line per animal: the saddle bone's parent name, then saddle and player
                // positions from local(...) with fit, then the capsule center, height and radius,
                // the root's x scale and whether the player is riding. Parts that are missing
                // print "-".
                Say("mount " + kind + ": bone " + (bone != null && bone.parent != null ? bone.parent.name : "-") +
                    " saddle " + (bone != null ? local(bone.position, ref fit).ToString("F2") : "-") +
                    " player " + local(p.transform.position, ref fit).ToString("F2") +
                    " capsule " + (cap != null ? cap.center.ToString("F2") + " h" + cap.height.ToString("F2") + " r" + cap.radius.ToString("F2") : "-") +
                    " scale " + fit.root.localScale.x.ToString("F2") + " riding " + p.IsRiding());
                ScreenCapture.CaptureScreenshot(bas + "-" + kind + ".png");
                yield return new WaitForSecondsRealtime(1.5f);
                // The player dismounts before the animal is removed, so the removal does not
                // happen while the player is attached to it.
                p.AttachStop();
                yield return new WaitForSecondsRealtime(1f);
                ZNetScene.instance.Destroy(go);
                yield return new WaitForSecondsRealtime(0.5f);
            }

            Say("mount removed");
            UnityEngine.Application.Quit();
        }

        /// <summary>Formats one item the same way on both sides of a return check: type and stack, quality, grid slot, maker, durability.</summary>
        /// <param name="it">The item to describe.</param>
        /// <returns>The one-line description.</returns>
        private static string Line(ItemDrop.ItemData it)
        {
            // The drop prefab name is used when there is one, otherwise the shared item name.
            // Durability is rounded to a whole number, so 99.6 prints as "dur 100".
            return (it.m_dropPrefab != null ? it.m_dropPrefab.name : it.m_shared.m_name) + " x" + it.m_stack +
                " q" + it.m_quality + " @" + it.m_gridPos.x + "," + it.m_gridPos.y + " by " + it.m_crafterName +
                " dur " + it.m_durability.ToString("0");
        }

        /// <summary>Logs a line to the bepinex trace.</summary>
        /// <param name="s">The line.</param>
        private static void Say(string s)
        {
            // If Plugin.Log is null, nothing is written and no error is raised.
            Plugin.Log?.LogInfo("[Selftest] " + s);
        }

        // Act's failure count, and what LinkInput1024 answers for "Attack".
        private static int actBad;
        private static bool testLinkHeld;
        // The animal whose frame local() measures in.
        private struct MountReach { public Transform root; }

        /// <summary>Prints and counts one acceptance check.</summary>
        /// <param name="ok">Whether it held.</param>
        /// <param name="text">Human description.</param>
        private static void Act(bool ok, string text)
        {
            // Only failures are counted, and each check prints one line starting with PASS or
            // FAIL.
            if (!ok)
            {
                actBad++;
            }

            Line("  " + (ok ? "PASS " : "FAIL ") + text);
        }

        // Head-mouse test seam: answers the "Attack" button with testLinkHeld and leaves
        // every other button to the original lookup.
        private static bool LinkInput1024(string __0, ref bool __result)
        {
            // As a Harmony prefix, returning true lets the original lookup run for every button
            // but "Attack".
            if (__0 != "Attack")
            {
                return true;
            }

            // For "Attack", the result becomes testLinkHeld, and returning false skips the
            // original lookup.
            __result = testLinkHeld;
            return false;
        }

        // Admin scan of northern content: northern creatures spawned and shot, Characters nested in
        // other prefabs, and the actors and spawners embedded in northern locations and dungeon rooms.
        // Channel: the BepInEx trace.
        private static IEnumerator AdminNorth1024Step(Player p)
        {
            // The run begins by calling Clear, Rows and ToArena, and the arena walk finishes
            // before any spawning.
            Clear(p);
            Rows();
            yield return ToArena(p);
            // RcOpen returns the direction that all later spawns and looks use.
            Vector3 fwd = RcOpen(p, 16f);
            RcLook(p, fwd);
            yield return W(0.4f);

            // Pass A — spawn each northern creature with its AI off, shoot it, then destroy it.
            foreach (string cr in new[] { "FrostWisp", "Frysling", "Ghost", "Ghost_sleeping", "Ghost_old",
                "ShadowPerson", "TrainingDummy" })
            {
                // Each creature is spawned 5 m along fwd and turned to face the player. A name
                // that gives no Character is skipped.
                Character c = RcSpawn(cr, p.transform.position + (fwd * 5f), -fwd);
                if (c == null)
                {
                    continue;
                }

                BaseAI ai = c.GetComponent<BaseAI>();
                if (ai != null)
                {
                    // With its AI off, the creature stays where it was spawned during the capture.
                    ai.enabled = false;
                }

                // The player looks at the creature along the flattened offset before the capture.
                RcLook(p, RcFlat(c.transform.position - p.transform.position));
                yield return Shot("north-" + cr, 1f);
                // Each creature is removed before the next one is spawned, so every capture shows
                // a single creature.
                ZNetScene.instance.Destroy(c.gameObject);
                yield return W(0.2f);
            }

            // Pass B — Characters nested under another prefab.
            foreach (GameObject go in ZNetScene.instance.m_prefabs)
            {
                if (go == null)
                {
                    continue;
                }

                foreach (Character ch in go.GetComponentsInChildren<Character>(true))
                {
                    // GetComponentsInChildren also returns the root's own Character, so this test
                    // keeps only nested ones.
                    if (ch.gameObject != go)
                    {
                        Line("  north nested prefab " + go.name + ": " + ch.name +
                            AgComma + ch.m_name + AgComma + ch.m_faction);
                    }
                }
            }

            // Northern locations: their scripts, embedded actors, and spawner fields that hold a Character.
            int places = 0;
            int actors = 0;
            foreach (ZoneSystem.ZoneLocation loc in ZoneSystem.instance.m_locations)
            {
                // The biome is read by reflection, and a location type with no m_biome field is
                // skipped.
                FieldInfo biomeField = AccessTools.Field(loc.GetType(), "m_biome");
                // A bit test, not equality, so a location whose biome mask includes DeepNorth
                // among other bits still counts.
                if (biomeField == null || ((Heightmap.Biome)biomeField.GetValue(loc) & Heightmap.Biome.DeepNorth) == 0 ||
                    !loc.m_prefab.IsValid)
                {
                    continue;
                }

                // Recording whether the asset was already loaded lets the finally block release
                // only a load this loop made itself.
                bool preloaded = loc.m_prefab.IsLoaded;
                try
                {
                    if (!preloaded)
                    {
                        loc.m_prefab.Load();
                    }

                    GameObject root = loc.m_prefab.Asset;
                    if (root == null)
                    {
                        // This continue still runs the finally block, so a failed load is
                        // released.
                        continue;
                    }

                    places++;
                    Line("  north location " + loc.m_prefabName + ", scripts " +
                        string.Join(",", root.GetComponentsInChildren<MonoBehaviour>(true)
                            .Where(x => x != null).Select(x => x.GetType().Name).Distinct()));
                    foreach (Character ch in root.GetComponentsInChildren<Character>(true))
                    {
                        actors++;
                        Line("  t1730 location " + loc.m_prefabName + ", actor " + ch.name +
                            ", name " + ch.m_name + ", faction " + ch.m_faction +
                            ", components " + string.Join(",", ch.GetComponents<Component>()
                                .Where(x => x != null).Select(x => x.GetType().Name)));
                    }

                    // Spawner components are found by type name: any component whose type name
                    // contains "Spawn" is inspected.
                    foreach (Component comp in root.GetComponentsInChildren<Component>(true))
                    {
                        if (comp == null || !comp.GetType().Name.Contains("Spawn"))
                        {
                            continue;
                        }

                        // Only public instance fields of type GameObject are read, and a field is
                        // reported only when its object has a Character.
                        foreach (FieldInfo field in comp.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
                        {
                            if (field.FieldType != typeof(GameObject))
                            {
                                continue;
                            }

                            GameObject spawn = field.GetValue(comp) as GameObject;
                            if (spawn != null && spawn.GetComponent<Character>() != null)
                            {
                                Line("  t1730 location " + loc.m_prefabName + ", spawner " +
                                    comp.GetType().Name + "." + field.Name + ": " + spawn.name);
                            }
                        }
                    }
                }
                finally
                {
                    if (!preloaded)
                    {
                        loc.m_prefab.Release();
                    }
                }

                // Yielding once per location spreads the loading over frames.
                yield return null;
            }

            // Every room from DungeonDB.GetRooms is inspected, and no biome test is applied to
            // rooms.
            foreach (DungeonDB.RoomData room in DungeonDB.GetRooms())
            {
                if (room == null)
                {
                    continue;
                }

                // The same ownership rule as for locations: release only what this loop loaded.
                bool preloaded = room.m_prefab.IsLoaded;
                try
                {
                    if (!preloaded)
                    {
                        room.m_prefab.Load();
                    }

                    GameObject root = room.m_prefab.Asset;
                    if (root == null)
                    {
                        continue;
                    }

                    foreach (Character ch in root.GetComponentsInChildren<Character>(true))
                    {
                        Line("  north room actor " + SoftRefName.PrefabName(room.m_prefab) + ": " + ch.name +
                            AgComma + ch.m_name + ", faction " + ch.m_faction + ", hp " + ch.m_health +
                            ", components " + string.Join(",", ch.GetComponents<Component>()
                                .Where(x => x != null).Select(x => x.GetType().Name)));
                    }

                    foreach (CreatureSpawner cs in root.GetComponentsInChildren<CreatureSpawner>(true))
                    {
                        // Spawners with no creature prefab set are not reported.
                        if (cs.m_creaturePrefab != null)
                        {
                            Line("  north room spawn " + SoftRefName.PrefabName(room.m_prefab) + ": " +
                                cs.m_creaturePrefab.name);
                        }
                    }
                }
                finally
                {
                    if (!preloaded)
                    {
                        room.m_prefab.Release();
                    }
                }

                yield return null;
            }

            // places counts only DeepNorth locations whose asset loaded, and actors counts the
            // Characters found inside them.
            Line("  adminnorth1024: inspected " + places + " northern locations, " + actors + " embedded actors");
            Line("  adminnorth1024: OK");
        }
    }
}
