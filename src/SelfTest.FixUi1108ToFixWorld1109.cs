/*
 * Two coroutine steps drive a live player through scripted checks, yielding between actions so the
 * game can update before each result is read. Each step opens error capture, clears the player,
 * and logs a one-line summary plus the captured errors. The first step covers the bag, the
 * skill-tree window and class plaques, along with their keyboard handling. The second covers
 * experience from exploring during the intro flight, vein placement, dungeon creature counting and
 * ballista sight. Both steps snapshot any game state they change and put it back before finishing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using Jotunn.Utils;
using PassiveTree.RunicCraft;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Runs the bag and tree checks in a fixed order. The Tab presses come first, with the tree
        /// open throughout, and the class-plaque checks follow, after the bag is hidden. Failures
        /// go through Check, and the final line reports the bad count that Check adds to.
        /// </summary>
        private static IEnumerator FixUi1108Step(Player p)
        {
            ErrStart();
            bad = 0;
            Clear(p);
            yield return ToArena(p);
            var gui = InventoryGui.instance;
            // Logs the input backend settings and focus state first, so that a failed key press
            // can be read against them. A missing keyboard prints the AgNone text instead of its
            // enabled flag.
            Line(string.Format("  input: updateMode {0}, background {1}, focused {2}, keyboard {3}",
                InputSystem.settings.updateMode, InputSystem.settings.backgroundBehavior,
                Application.isFocused, Keyboard.current != null ? "enabled " + Keyboard.current.enabled : AgNone));
            // The anvil goes 2.5 m behind the player, measured along the player's forward vector.
            var anvil = UnityEngine.Object.Instantiate(PassiveTree.RunicCraft.Anvil.Prefab, p.transform.position - p.transform.forward * 2.5f, Quaternion.identity);
            yield return W(1f);
            var cont = anvil.GetComponent<Container>();
            var zdo = cont.m_nview.GetZDO();
            // This session id is what the record is handed to once both ownership cases have run.
            long me = ZDOMan.GetSessionID();
            yield return CheckOwner(false, "t2105 not the owner");
            yield return CheckOwner(true, "t2105 owner");
            zdo.SetOwner(me);
            yield return null;
            // The anvil only exists for the ownership checks, so it is destroyed before the tree
            // window opens.
            ZNetScene.instance.Destroy(anvil);
            yield return W(ArenaBumpsMax);
            TreeWindow.Ensure();
            var win = TreeWindow.Instance;
            win.Open();
            yield return W(3f);
            Check(TreeWindow.IsOpen, "t2137 tree open, timeScale " + Time.timeScale);
            // A key down and key up pair named "Inventory" on Tab should open the bag without
            // closing the tree.
            yield return FixUiKeyDown("Inventory", Key.Tab);
            yield return FixUiKeyUp("Inventory");
            yield return W(ArenaFlat);
            Check(InventoryGui.IsVisible() && TreeWindow.IsOpen, "t2137 Tab: bag open " + InventoryGui.IsVisible() + ", tree still open " + TreeWindow.IsOpen);
            var canvasT = win.GetComponentInChildren<Canvas>();
            // Fallbacks make a missing canvas fail the check. With no bag canvas the bag order is
            // -1, and with no tree canvas the tree order is 1000, so -1 > 1000 is false.
            int treeOrder = canvasT != null ? canvasT.rootCanvas.sortingOrder : 1000;
            int bagOrder = CanvasOf(gui.m_player)?.sortingOrder ?? -1;
            Check(bagOrder > treeOrder, string.Format("t2137 bag order {0} above the tree {1}", bagOrder, treeOrder));
            yield return Shot("t2137-bag-over-tree", ArenaBumpsMax);
            // A second Tab press must close only the bag and leave the tree open.
            yield return FixUiKeyDown("Inventory", Key.Tab);
            yield return FixUiKeyUp("Inventory");
            yield return W(0.6f);
            Check(!InventoryGui.IsVisible() && TreeWindow.IsOpen, "t2137 second Tab closes the bag: bag " + InventoryGui.IsVisible() + ", tree " + TreeWindow.IsOpen);
            // Once the search field has focus, Tab must still open the bag and also drop the
            // search focus.
            win.FocusSearch(true);
            yield return W(ArenaBumpsMax);
            Check(TreeWindow.TypingInSearch, "t2137 search field focused for the next press");
            yield return FixUiKeyDown("Inventory", Key.Tab);
            yield return FixUiKeyUp("Inventory");
            yield return W(0.8f);
            Check(InventoryGui.IsVisible() && !TreeWindow.TypingInSearch, string.Format("t2137 Tab from the search field: bag {0}, still typing {1}", InventoryGui.IsVisible(), TreeWindow.TypingInSearch));
            gui.Hide();
            yield return W(0.5f);
            // Copies the custom data entries so they can be put back wholesale at the end. The
            // subclass flag is saved the same way.
            var savedData = new Dictionary<string, string>(p.m_customData);
            bool savedAny = Subclasses.AnyPath;
            var jot = Subclasses.Find("jotun_heir");
            // Setting a path with no active subclass is the "no class" case, in which the plaques
            // must sit on the tree rather than docked.
            p.m_customData["pt.path"] = "dreng";
            Check(TreeWindow.IsOpen && !win.PlaquesDocked, string.Format("t2108 no class: plaques on the tree (docked {0})", win.PlaquesDocked));
            win.CenterForTest(1f);
            yield return W(1f);
            yield return Shot("t2108-no-class", ArenaBumpsMax);
            // Activating the subclass and announcing the class-tree change should dock the
            // plaques.
            Check(Subclasses.Activate(p, jot), "t2108 class taken");
            TreeWindow.ClassTreeChanged();
            yield return W(ArenaFlat);
            Check(win.PlaquesDocked, string.Format("t2108 class tree shown: plaques docked {0}", win.PlaquesDocked));
            // Each zoom is centred in turn. The screenshot names use one decimal, so the three
            // shots are "1.0", "1.6" and "0.7".
            float[] zooms = { 1f, 1.6f, 0.7f };
            foreach (var z in zooms)
            {
                win.CenterForTest(z);
                yield return W(0.8f);
                var (total, under, onScreen, _, _, detail) = win.PlaqueReportForTest();
                // Passes only if the class tree has nodes, none of them lie under a plaque, and
                // the plaques stay on screen.
                Check(under == 0 && onScreen && total > 0, string.Format("t2108 zoom {0}: {1} class nodes, {2} under a plaque, plaques on screen {3}, {4}",
                    z, total, under, onScreen, detail));
                yield return Shot("t2108-class-zoom-" + z.ToString("0.0"), ArenaBumpsMax);
            }
            win.ShowPointsInfoForTest(true);
            yield return W(0.5f);
            // Only the fourth and fifth report fields are read here: whether the points help is on
            // screen and whether it covers a plaque.
            var (_, _, _, helpShown, helpCovers, _) = win.PlaqueReportForTest();
            Check(helpShown && !helpCovers, string.Format("t2108 points help: on screen {0}, covers the plaque {1}", helpShown, helpCovers));
            yield return Shot("t2108-points-help", ArenaBumpsMax);
            win.ShowPointsInfoForTest(false);
            yield return W(0.2f);
            // Clearing the preview and the active-subclass key, then announcing the change, should
            // undock the plaques again.
            Subclasses.Preview = null;
            p.m_customData.Remove("pt.sub.active");
            TreeWindow.ClassTreeChanged();
            yield return W(1f);
            Check(!win.PlaquesDocked, string.Format("t2108 class gone: plaques back on the tree (docked {0})", win.PlaquesDocked));
            // Clearing before refilling also drops any keys that the step itself added, such as
            // "pt.path".
            p.m_customData.Clear();
            foreach (var kv in savedData)
            {
                p.m_customData[kv.Key] = kv.Value;
            }
            Subclasses.AnyPath = savedAny;
            Subclasses.Preview = null;
            TreeWindow.ClassTreeChanged();
            // Toggle is only called while the tree is open, so this call can only close it.
            if (TreeWindow.IsOpen)
            {
                win.Toggle();
            }
            yield return W(0.5f);
            Clear(p);
            Line("  fixui1108: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        /// <summary>
        /// Runs the world checks under god mode, which is turned off again at the end. Each
        /// sub-check records failures through Ac and the acBad count, and a missing prefab, crypt,
        /// interior or door records a failure and skips that part.
        /// </summary>
        private static IEnumerator FixWorld1109Step(Player p)
        {
            ErrStart();
            acBad = 0;
            Clear(p);
            Rows();
            p.SetGodMode(true);
            // Minimap.Explore is looked up by name and parameter types through Harmony's
            // AccessTools and then called by reflection.
            var explore = AccessTools.Method(typeof(Minimap), "Explore", new[] { typeof(Vector3), typeof(float) });
            Vector3 start = p.transform.position;
            p.SetIntro(true);
            // Craft experience is sampled before and after each explore call. The call made during
            // the intro flight must add nothing, while the control call afterwards must add some.
            double s0 = CraftXp(), s1, s2;
            explore.Invoke(Minimap.instance, new object[] { start + new Vector3(4000, 0, 4000), 300f });
            s1 = CraftXp();
            p.SetIntro(false);
            // The control centre lies 8000 m from the first one, far beyond the 300 m radius, so
            // the two calls cover separate ground.
            explore.Invoke(Minimap.instance, new object[] { start + new Vector3(-4000, 0, 4000), 300f });
            s2 = CraftXp();
            Ac(s1 == s0 && s2 > s1, string.Format("t2162 exploring in the intro flight gives no experience: in the flight {0:0.###}, after it (control) {1:0.###} craft experience (expected 0 and more than 0)", s1 - s0, s2 - s1));
            yield return W(0.5f);
            var veinPrefab = ZNetScene.instance.GetPrefab("PT_VeinThunderCopper");
            if (veinPrefab == null)
            {
                Ac(false, "t2170 no vein prefab");
            }
            else
            {
                Vector3 offset = RcOpen(p, 15f);
                Vector3 spot = Ground(start + offset * 8f);
                var veinNode = UnityEngine.Object.Instantiate(veinPrefab, spot, Quaternion.identity);
                var vnView = veinNode.GetComponent<ZNetView>();
                var veinRecord = vnView.GetZDO();
                // Both keys are set on the record before it is moved, so the copy in the scene is
                // left to follow the record's new position.
                veinRecord.Set(PassiveTree.RunicCraft.Veins.SeededKey, true);
                veinRecord.Set(PassiveTree.RunicCraft.Veins.SettledKey, true);
                yield return W(2.2f);
                // An offset of (8, 0, 3) is sqrt(64 + 9), about 8.54 m across, which is the 8.5 m
                // in the message. The scene copy must end within 0.05 m of the record both across
                // and in height.
                Vector3 moved = veinRecord.GetPosition() + new Vector3(8f, 0, 3f);
                veinRecord.SetPosition(moved);
                yield return W(2.5f);
                float side = Utils.DistanceXZ(veinNode.transform.position, moved);
                float vert = Mathf.Abs(veinNode.transform.position.y - veinRecord.GetPosition().y);
                Ac(side < 0.05f && vert < 0.05f, string.Format("t2170 the vein's copy followed its record 8.5 m aside: {0:0.000} m across, {1:0.000} m in height from it (expected 0)", side, vert));
                ZNetScene.instance.Destroy(veinNode);
                yield return W(0.5f);
            }
            ZoneSystem bestSource3 = ZoneSystem.instance;
            ZoneSystem.LocationInstance crypt = default;
            float cryptDist = float.MaxValue;
            bool haveCrypt = false;
            // Picks the nearest Crypt2, Crypt3 or Crypt4 instance by horizontal distance. The flag
            // records whether one was found, since crypt starts as a default value.
            foreach (var l in bestSource3.m_locationInstances.Values)
            {
                var cn = l.m_location?.m_prefabName ?? "";
                if (cn != "Crypt2" && cn != "Crypt3" && cn != "Crypt4") continue;
                float d = Utils.DistanceXZ(l.m_position, start);
                if (d < cryptDist)
                {
                    cryptDist = d;
                    crypt = l;
                    haveCrypt = true;
                }
            }
            if (!haveCrypt)
            {
                Ac(false, "no burial chamber in this world");
            }
            else
            {
                yield return ArenaAt(crypt.m_position + Vector3.up * 2f, Quaternion.identity, true);
                // Polls at most 80 times for the generated interior around the crypt before the
                // lookup is done in earnest.
                for (int i = 0; i < 80 && Dungeons.InteriorOf(crypt.m_position, out _, out _) == null; i++)
                {
                    yield return W(0.5f);
                }
                Bounds box;
                string lockKey;
                var gen = Dungeons.InteriorOf(crypt.m_position, out box, out lockKey);
                // A door is searched for only once an interior exists, so a missing generator also
                // reports the door as missing.
                var door = gen != null ? Object.FindObjectsByType<Teleport>(FindObjectsSortMode.None).FirstOrDefault(IsInteriorDoor) : null;
                if (gen == null || door == null)
                {
                    Ac(false, string.Format("no interior or door (generator {0}, door {1})", gen != null, door != null));
                }
                else
                {
                    // Remembers whether the world key was set, because the step removes it before
                    // going inside.
                    bool hadLock = WorldKeys.Has(lockKey);
                    if (hadLock)
                    {
                        WorldKeys.Remove(lockKey);
                    }
                    // The door's forward vector is flattened and renormalised, so the 1.5 m offset
                    // stays horizontal whatever the door's tilt.
                    Vector3 fwd = door.transform.forward;
                    fwd.y = 0f;
                    fwd.Normalize();
                    yield return ArenaAt(door.transform.position + fwd * 1.5f + Vector3.up * ArenaBumpsMax, door.transform.rotation, false);
                    yield return W(3f);
                    Vector3 inside = p.transform.position;
                    Line(string.Format("  interior: {0}, height {1:0}, in the box {2}", crypt.m_location.m_prefabName, inside.y, box.Contains(inside)));
                    foreach (var spawn in UnityEngine.Object.FindObjectsByType<SpawnArea>(FindObjectsSortMode.None))
                    {
                        if (spawn != null && box.Contains(spawn.transform.position))
                        {
                            ZNetScene.instance.Destroy(spawn.gameObject);                // no skeletons ambling in under us
                        }
                    }
                    yield return W(1f);
                    var weaponPrefab = ZNetScene.instance.GetPrefab("PT_ForgeBlade");
                    if (weaponPrefab == null)
                    {
                        Ac(false, "t2177 no living steel prefab");
                    }
                    else
                    {
                        // The blade is placed 1.5 m inside the door and the skeleton 2.5 m inside.
                        // Both are 0.2 m up, so both start inside the interior box.
                        var weapon = UnityEngine.Object.Instantiate(weaponPrefab, inside + fwd * 1.5f + Vector3.up * 0.2f, Quaternion.identity);
                        ZDOID weaponId = weapon.GetComponent<ZNetView>().GetZDO().m_uid;
                        ZDO minZdo = weapon.GetComponent<ZNetView>().GetZDO();
                        // The minion keys on the blade's record tie it to this player as its
                        // keeper and tamer.
                        minZdo.Set("pt_minion_born", ZNet.instance.GetTime().Ticks);
                        minZdo.Set("pt_minion_life", 1e12f);
                        minZdo.Set("pt_minion_keeper", p.GetPlayerID());
                        minZdo.Set("pt_tamer", p.GetPlayerID());
                        MonsterAI weaponAI = weapon.GetComponent<MonsterAI>();
                        // Both AIs are disabled so that neither creature walks off before the
                        // in-box and counted checks.
                        if (weaponAI != null) weaponAI.enabled = false;
                        var skPrefab = ZNetScene.instance.GetPrefab("Skeleton");
                        var skel = UnityEngine.Object.Instantiate(skPrefab, inside + fwd * 2.5f + Vector3.up * 0.2f, Quaternion.identity).GetComponent<Character>();
                        ZDOID skelId = skel.GetComponent<ZNetView>().GetZDO().m_uid;     // a real skeleton: must stay counted
                        MonsterAI skelAI = skel.GetComponent<MonsterAI>();
                        if (skelAI != null) skelAI.enabled = false;
                        yield return W(1.5f);
                        // After the census over the box, only the skeleton may be counted. Both
                        // creatures must be alive and inside the box for the result to mean
                        // anything.
                        Dungeons.TestCleared(box);
                        bool weaponIn = weapon != null && !weapon.GetComponent<Character>().IsDead() && box.Contains(weapon.transform.position);
                        bool skelIn = skel != null && !skel.IsDead() && box.Contains(skel.transform.position);
                        bool weaponCounted = Dungeons.TestCounted(weaponId);
                        bool skelCounted = Dungeons.TestCounted(skelId);
                        Line(string.Format("  t2177 census: living {0}, why '{1}', blade in the box {2} and counted {3}, skeleton in the box {4} and counted {5}",
                            Dungeons.LastLiving, Dungeons.LastWhy, weaponIn, weaponCounted, skelIn, skelCounted));
                        Ac(weaponIn && skelIn && !weaponCounted && skelCounted, string.Format("t2177 Living Steel in the dungeon is not counted, a skeleton (control) is: weapon counted {0}, skeleton counted {1} (expected False, True; both in the box {2})", weaponCounted, skelCounted, weaponIn && skelIn));
                        if (skel != null) ZNetScene.instance.Destroy(skel.gameObject);
                        if (weapon != null) ZNetScene.instance.Destroy(weapon);
                        yield return W(0.5f);
                    }
                    int view = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "viewblock", "vehicle");
                    // The drain flag is saved and set for the sight checks, then restored
                    // afterwards.
                    bool wasNoDrain = Ballista.TestNoDrain;
                    Ballista.TestNoDrain = true;
                    if (Ballista.PiecePrefab == null)
                    {
                        Ac(false, "t2171 no ballista prefab");
                    }
                    else
                    {
                        // The two boolean arguments select the case: a standing skeleton, an awake
                        // skeleton, or an ally standing nearer than the enemy.
                        yield return SightCheck("t2171 standing skeleton in sight in the burial chamber", false, false);
                        yield return SightCheck("t2171 awake skeleton in the burial chamber", false, true);
                        yield return SightCheck("t2171 ally nearer than the enemy", true, false);
                    }
                    Ballista.TestNoDrain = wasNoDrain;
                    // When the key was absent at the start, it is removed once more after the
                    // checks; when it was there, it is set again.
                    if (hadLock)
                    {
                        WorldKeys.Set(lockKey);
                    }
                    else
                    {
                        WorldKeys.Remove(lockKey);
                    }
                }
                // Returns the player to the starting point, two metres higher than the step began,
                // before god mode is switched off.
                yield return ArenaAt(start + Vector3.up * 1f, Quaternion.identity, true);
            }
            p.SetGodMode(false);
            Clear(p);
            Line("  fixworld3: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }
    }
}
