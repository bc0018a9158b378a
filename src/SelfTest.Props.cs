/*
 * Runs a coroutine self-test of decorative prop sets, dropped quest items and burial ships,
 * yielding between steps so the scene can settle before anything is measured or photographed. It
 * moves the player away from the fixed temple point when they start within 60 m of it, snaps two
 * stages ahead of the player to the ground, and clears the vegetation there. It then pins the time
 * of day, forces clear weather, turns auto pickup off and remembers the camera distance, and puts
 * all of these back in a finally block. Every object it creates goes into one list, and whatever
 * is still in that list is destroyed at the end before the failure count in acBad is printed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using PassiveTree.Encounters;

namespace PassiveTree
{
    // Builds every prop set fresh on a cleared stage and checks it part by part, state by state,
    // with screenshots from every side; then the pickup items on the ground and the burial ships
    // with each cargo, main and compact.
    public static partial class SelfTest
    {
        /// <summary>
        /// The only argument picks what runs: empty or "all" runs everything; any other value runs
        /// the prop sets whose names start with it, "items" also runs the item drops, and a value
        /// starting with "burial" also runs the ships.
        /// </summary>
        private static IEnumerator PropsStep(Player p, string only)
        {
            ErrStart();
            // acBad is cleared here and read in the summary line at the end, so the printed count
            // covers only this step.
            acBad = 0;
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);

            Layout.Forget();
            Vector3 temple = new Vector3(-67f, 49f, 240f);
            Vector3 start = p.transform.position;
            // Inside 60 m of the temple, the start is pushed out to 75 m along the same horizontal
            // bearing. For example, a start 10 m east of the temple becomes 75 m east.
            if (Utils.DistanceXZ(start, temple) < 60f)
            {
                Vector3 away = start - temple;
                away.y = 0f;
                // A player within 1 m horizontally of the temple gives no usable bearing, so world
                // forward is used instead.
                if (away.sqrMagnitude < 1f)
                {
                    away = Vector3.forward;
                }
                start = temple + away.normalized * 75f;
                float startHeight;
                // If no solid height is found, start keeps the height computed from the temple
                // point.
                if (ZoneSystem.instance.GetSolidHeight(start, out startHeight, 1000))
                {
                    start.y = startHeight;
                }
                Move(p, start + Vector3.up * ArenaBumpsMax);
                yield return W(2f);
            }

            Vector3 fw = Fw(p);
            // side lies on the ground plane, perpendicular to fw. Item rows and camera offsets
            // step along it.
            Vector3 side = Vector3.Cross(Vector3.up, fw);
            // The props stage is 8 m ahead and the ship stage 26 m ahead, each dropped onto solid
            // ground when a height is found.
            Vector3 propStage = start + fw * 8f;
            float propHeight;
            if (ZoneSystem.instance.GetSolidHeight(propStage, out propHeight, 1000))
            {
                propStage.y = propHeight;
            }
            Vector3 shipStage = start + fw * 26f;
            float shipHeight;
            if (ZoneSystem.instance.GetSolidHeight(shipStage, out shipHeight, 1000))
            {
                shipStage.y = shipHeight;
            }
            // Clears a 14 m circle around the props stage and an 18 m circle around the ship
            // stage. The two counts are added together only for the log line.
            int cleared = PropsClear(propStage, 14f) + PropsClear(shipStage, 18f);
            Line(string.Format("  props stage {0}, ship stage {1}, {2:0} m from the start temple, cleared {3} trees/rocks/bushes",
                propStage.ToString("F0"), shipStage.ToString("F0"), Utils.DistanceXZ(propStage, temple), cleared));

            List<GameObject> spawned = new List<GameObject>();
            EnvMan env = EnvMan.instance;
            // The current values are saved before anything changes. The fallbacks used when env or
            // cam is null are never written back, because the restore below is skipped for a null
            // instance.
            bool oldDebugTimeOfDay = env != null && env.m_debugTimeOfDay;
            float oldDebugTime = env != null ? env.m_debugTime : 0.5f;
            GameCamera cam = GameCamera.instance;
            float oldCamDistance = cam != null ? cam.m_distance : 4f;
            bool oldAutoPickup = Player.m_enableAutoPickup;
            // With auto pickup off, drops lying next to the player stay on the ground until the
            // checks below look for them.
            Player.m_enableAutoPickup = false;
            if (env != null)
            {
                // A fixed debug time and a forced clear environment give every screenshot the same
                // light.
                env.m_debugTimeOfDay = true;
                env.m_debugTime = 0.45f;
                env.SetForceEnvironment("Clear");
            }
            yield return W(1f);

            // The finally block restores time of day, weather, camera distance and auto pickup
            // even when the loop throws or the coroutine's enumerator is disposed early.
            try
            {
                foreach (string name in PropSetNames)
                {
                    if (only.Length > 0 && only != "all" && !name.StartsWith(only))
                    {
                        continue;
                    }
                    GameObject root = new GameObject("PT_PropTest_" + name);
                    root.transform.position = propStage;
                    // The root faces back along -fw, so each built set shows its front toward the
                    // player's start.
                    root.transform.rotation = Quaternion.LookRotation(-fw);
                    spawned.Add(root);
                    // The set is built at the root's own origin with identity rotation and scale
                    // 1, so the root alone places it on the stage.
                    PropSet set = PropSet.Build(name, root.transform, Vector3.zero, Quaternion.identity, 1f, null, null, false);
                    Ac(set != null, name + ": built");
                    // A set that failed to build has its root destroyed and unlisted, so the final
                    // cleanup will not touch it again.
                    if (set == null)
                    {
                        UnityEngine.Object.Destroy(root);
                        spawned.Remove(root);
                        continue;
                    }
                    yield return W(0.4f);

                    int parts = set.Parts.Count();
                    // Only enabled renderers are counted. The material figure counts distinct
                    // non-null shared materials across all renderers, including inactive ones.
                    int renderers = set.GetComponentsInChildren<Renderer>(true).Count(rr => rr.enabled);
                    int materials = set.GetComponentsInChildren<Renderer>(true).SelectMany(rr => rr.sharedMaterials).Where(mm => mm != null).Distinct().Count();
                    int components = set.GetComponentsInChildren<Component>(true).Length;
                    Bounds bounds = set.LocalBounds(null);
                    BoxCollider box = set.GetComponent<BoxCollider>();
                    string colliderMeta;
                    // A "collider" meta entry of "off" (whitespace trimmed) marks a set that must
                    // have no BoxCollider. Any other set needs one taller than 0.03.
                    bool noCollider = set.L.Meta.TryGetValue("collider", out colliderMeta) && colliderMeta.Trim() == "off";

                    Ac(set.Complete, string.Format("{0}: every part found ({1} parts, {2} renderers, {3} materials, {4} components)",
                        name, parts, renderers, materials, components));
                    bool colliderOk = noCollider ? box == null : (box != null && box.size.y > 0.03f);
                    string colliderText = noCollider ? "none (decor/hand prop)" : (box != null ? "box " + box.size.ToString("0.00") : "MISSING");
                    Ac(colliderOk, name + ": collider " + colliderText);
                    // The local bounds must measure between 0.1 and GbClear across their diagonal.
                    // Min y is printed so a set sunk below its origin shows up in the log.
                    Ac(bounds.size.magnitude > 0.1f && bounds.size.magnitude < GbClear,
                        string.Format("{0}: size {1} min y {2:0.00}", name, bounds.size.ToString("0.00"), bounds.min.y));

                    string statesMeta;
                    string[] states;
                    // Without a "states" entry the set is checked once, in its default look, under
                    // an empty state name. Otherwise the entry is split on single spaces and empty
                    // pieces are dropped, so "closed  open" gives two states.
                    if (!set.L.Meta.TryGetValue("states", out statesMeta))
                    {
                        states = new string[] { "" };
                    }
                    else
                    {
                        states = statesMeta.Split(' ').Where(s => s != "").ToArray();
                    }
                    // A HashSet collects broken materials, so a material that fails in several
                    // states is reported once.
                    HashSet<string> broken = new HashSet<string>();
                    foreach (string state in states)
                    {
                        if (state.Length > 0)
                        {
                            set.Show(state, true);
                            yield return W(1f);
                        }
                        foreach (string material in set.BrokenMaterials())
                        {
                            broken.Add(material);
                        }
                        int shown = set.Parts.Count(gg => gg.activeSelf);
                        Line(string.Format("  {0} [{1}]: {2} parts shown", name, state.Length > 0 ? state : "-", shown));
                        // The chest lid must be turned more than 20 degrees from identity in
                        // "open" and less than 1 degree in every other state. For example, 35
                        // passes open and 0.4 passes closed, and a missing lid group always fails.
                        if (name == "prop-treasure-chest")
                        {
                            Transform lid = set.Group("lid");
                            bool lidOk;
                            if (lid != null)
                            {
                                if (state == "open")
                                {
                                    lidOk = Quaternion.Angle(lid.localRotation, Quaternion.identity) > 20f;
                                }
                                else
                                {
                                    lidOk = Quaternion.Angle(lid.localRotation, Quaternion.identity) < 1f;
                                }
                            }
                            else
                            {
                                lidOk = false;
                            }
                            string angle = lid != null ? Quaternion.Angle(lid.localRotation, Quaternion.identity).ToString("0") : "-";
                            Ac(lidOk, "chest lid " + state + ": " + angle + " deg on the hinge");
                        }
                        // The teeth group must sit above y -0.05 in "strike" and below -0.5
                        // otherwise. A rest value of -0.8 passes, while -0.2 fails in every state.
                        if (name == "prop-trap-plate")
                        {
                            Transform teeth = set.Group("teeth");
                            bool teethOk;
                            if (teeth != null)
                            {
                                if (state == "strike")
                                {
                                    teethOk = teeth.localPosition.y > -0.05f;
                                }
                                else
                                {
                                    teethOk = teeth.localPosition.y < -0.5f;
                                }
                            }
                            else
                            {
                                teethOk = false;
                            }
                            string height = teeth != null ? teeth.localPosition.y.ToString("0.00") : "-";
                            Ac(teethOk, "stone teeth " + state + ": y " + height);
                        }
                        // Sets with two states or fewer get views from every side in each state.
                        // Longer lists get them only for their first and last state, so with four
                        // states only states[0] and states[3] are shot all around.
                        bool allSides = states.Length <= 2 || state == states[0] || state == states[states.Length - 1];
                        yield return Views(p, set.transform, bounds, name + (state.Length > 0 ? "-" + state : ""), allSides);
                    }
                    Ac(broken.Count == 0, name + ": no material that cannot draw" + (broken.Count > 0 ? " - " + string.Join("; ", broken) : ""));
                    // After the loop the set goes back to its first named state before the light
                    // pass. Sets without states were never switched.
                    if (states[0].Length > 0)
                    {
                        set.Show(states[0], false);
                    }
                    yield return Lights(p, set.transform, bounds, name);
                    UnityEngine.Object.Destroy(root);
                    spawned.Remove(root);
                    yield return W(ArenaBumpsMax);
                }

                // Items run for an empty filter, "all" or "items".
                if (only.Length == 0 || only == "all" || only == "items")
                {
                    // Item i lands at itemRow plus i × ArenaFlat along side. The row starts one
                    // ArenaFlat on the other side of the props stage, so the second of the three
                    // items lines up with propStage. All items start 0.6 m above the props stage
                    // height.
                    Vector3 itemRow = propStage - side * ArenaFlat;
                    int index = 0;
                    List<GameObject> drops = new List<GameObject>();
                    string[] itemIds = new string[]
                    {
                        "PoV_HallsRelic",
                        "PoV_TreasureMap_Meadows",
                        "PoV_TreasureMapRead"
                    };
                    foreach (string id in itemIds)
                    {
                        // If the lookup by id returns nothing, m_items is searched for a prefab
                        // with exactly that name.
                        GameObject prefab = ObjectDB.instance.GetItemPrefab(id);
                        if (prefab == null)
                        {
                            prefab = ObjectDB.instance.m_items.FirstOrDefault(g => g != null && g.name == id);
                        }
                        Ac(prefab != null, "item " + id + ": registered");
                        if (prefab != null)
                        {
                            // A registered item must carry a child named "pov-model" with at least
                            // one renderer under it.
                            Transform model = prefab.transform.Find("pov-model");
                            Ac(model != null && model.GetComponentsInChildren<Renderer>(true).Any(),
                                string.Format("item {0}: wears its own model ({1} renderers)", prefab.name, model != null ? model.GetComponentsInChildren<Renderer>(true).Length : 0));
                            GameObject drop = UnityEngine.Object.Instantiate<GameObject>(prefab, itemRow + side * (index++ * ArenaFlat) + Vector3.up * 0.6f, Quaternion.identity);
                            spawned.Add(drop);
                            drops.Add(drop);
                        }
                    }
                    // The wait gives the drops time to fall and settle before they are
                    // photographed and measured.
                    yield return W(2.5f);

                    // lookAt is the middle of the three drop points. The player stands 2.4 m back
                    // from it on the ground and looks at it tilted 1 unit downward, with the
                    // camera pulled in to 2.5.
                    Vector3 lookAt = itemRow + side * ArenaFlat;
                    if (cam != null)
                    {
                        cam.m_distance = 2.5f;
                    }
                    Vector3 stand = lookAt - fw * 2.4f;
                    float standHeight;
                    if (ZoneSystem.instance.GetSolidHeight(stand, out standHeight, 1000))
                    {
                        stand.y = standHeight;
                    }
                    Move(p, stand + Vector3.up * 0.2f);
                    p.SetLookDir((lookAt - stand + Vector3.down * 1f).normalized, 0f);
                    yield return W(1f);
                    yield return Shot("items-ground", ArenaBumpsMax);

                    foreach (GameObject drop in drops)
                    {
                        // A destroyed drop compares equal to null, so a drop that disappeared
                        // during the wait is recorded as a failure.
                        if (drop == null)
                        {
                            Ac(false, "an item drop vanished (picked up?)");
                            continue;
                        }
                        Collider collider = drop.GetComponentInChildren<Collider>();
                        PropSet model = drop.GetComponentInChildren<PropSet>();
                        BoxCollider dropBox = collider as BoxCollider;
                        // Each drop needs an enabled collider and a PropSet model. Its height is
                        // printed relative to the row's ground height.
                        Ac(collider != null && collider.enabled && model != null,
                            string.Format("{0}: lies on its collider {1}, y {2:0.00} over the ground, {3} model parts",
                                drop.name,
                                dropBox != null ? dropBox.size.ToString("0.00") : "-",
                                drop.transform.position.y - itemRow.y,
                                model != null ? model.Parts.Count() : 0));
                    }
                    // The relic is given straight to the player and removed again when it arrives,
                    // so the inventory ends unchanged.
                    ItemDrop.ItemData relic = Give(p, "PoV_HallsRelic");
                    Ac(relic != null, "relic goes into the inventory");
                    if (relic != null)
                    {
                        p.GetInventory().RemoveItem(relic);
                    }
                    foreach (GameObject drop in drops)
                    {
                        if (drop != null)
                        {
                            // Drops with a valid ZNetView are destroyed through ZNetScene. Any
                            // others are destroyed locally. The final cleanup follows the same
                            // rule.
                            ZNetView view = drop.GetComponent<ZNetView>();
                            if (view != null && view.IsValid())
                            {
                                ZNetScene.instance.Destroy(drop);
                            }
                            else
                            {
                                UnityEngine.Object.Destroy(drop);
                            }
                            spawned.Remove(drop);
                        }
                    }
                }

                // Ships run for an empty filter, "all" or any value starting with "burial".
                if (only.Length == 0 || only == "all" || only.StartsWith("burial"))
                {
                    // Places 12 ships: main and then compact, each with cargo values 0 to 5. The
                    // cargo name is lower-cased into the label, for example "ship-main-" plus the
                    // first cargo's name.
                    foreach (bool compact in new bool[] { false, true })
                    {
                        for (int cargo = 0; cargo < 6; cargo++)
                        {
                            string prefix = compact ? "ship-compact-" : "ship-main-";
                            string name = prefix + ((BurialShip.Cargo)cargo).ToString().ToLowerInvariant();
                            // The heading is the yaw of a rotation facing -fw, so the ship faces
                            // the player's start.
                            BurialShip ship = BurialShip.SpawnAt(shipStage, Quaternion.LookRotation(-fw).eulerAngles.y, (BurialShip.Cargo)cargo, BurialShip.Hazard.None, 3, compact);
                            // The check also fails when the spawned ship's Compact flag differs
                            // from the size that was asked for.
                            Ac(ship != null && ship.Compact == compact, name + ": placed");
                            if (ship == null)
                            {
                                continue;
                            }
                            spawned.Add(ship.gameObject);
                            yield return W(ArenaFlat);

                            PropSet set = ship.GetComponentInChildren<PropSet>();
                            Ac(set != null && set.Complete, string.Format("{0}: hull, chains, seal and cargo found ({1} parts)", name, set?.Parts.Count()));
                            if (set != null)
                            {
                                // The hull is the first part whose name ends in "/b". Its world
                                // bounds must reach more than LumShare above the ship stage
                                // ground.
                                GameObject hull = set.Parts.FirstOrDefault(gg => gg.name.EndsWith("/b"));
                                Bounds hullBox = hull != null ? PropsWorldBounds(hull) : default(Bounds);
                                Ac(hull != null && hullBox.max.y > shipStage.y + LumShare,
                                    name + ": the hull stands " + (hull != null ? (hullBox.max.y - shipStage.y).ToString("0.00") : "-") + " m over the ground (its bow)");
                                List<string> broken = set.BrokenMaterials();
                                Ac(broken.Count == 0, name + ": no material that cannot draw" + (broken.Count > 0 ? " - " + string.Join("; ", broken.Distinct()) : ""));
                            }
                            if (cam != null)
                            {
                                cam.m_distance = 7f;
                            }
                            // The camera point lies GbClear along the ship's forward axis and 3 m
                            // to the side, snapped to ground and raised by ArenaBumpsMax, and
                            // looks at a spot 0.8 m above the stage.
                            Vector3 viewPoint = shipStage + ship.transform.forward * GbClear + side * 3f;
                            float viewHeight;
                            if (ZoneSystem.instance.GetSolidHeight(viewPoint, out viewHeight, 1000))
                            {
                                viewPoint.y = viewHeight;
                            }
                            Move(p, viewPoint + Vector3.up * ArenaBumpsMax);
                            p.SetLookDir((shipStage + Vector3.up * 0.8f - viewPoint).normalized, 0f);
                            yield return W(ArenaFlat);
                            yield return Shot(name, ArenaBumpsMax);

                            // The state sequence runs only for cargo 0, once per size. In "taken"
                            // no remaining part may have a name ending in "/a".
                            if (cargo == 0 && set != null)
                            {
                                foreach (string state in new string[] { "woken", "defeated", "taken", "empty" })
                                {
                                    set.Show(state, true);
                                    yield return W(0.8f);
                                    yield return Shot(prefix + state, 0.2f);
                                    if (state == "taken")
                                    {
                                        Ac(!set.Parts.Any(gg => gg.name.EndsWith("/a")), name + " taken: the chains are down");
                                    }
                                }
                                // The ship goes back to "sealed" after the sequence. Only the main
                                // ship also gets the full set of views.
                                set.Show("sealed", true);
                                if (!compact)
                                {
                                    yield return Views(p, set.transform, set.LocalBounds(null), "ship-sealed", true);
                                }
                            }
                            // Each ship is destroyed through ZNetScene and unlisted before the
                            // next one is placed on the same stage.
                            ZNetScene.instance.Destroy(ship.gameObject);
                            spawned.Remove(ship.gameObject);
                            yield return W(0.5f);
                        }
                    }
                }
            }
            finally
            {
                // Puts back the saved time-of-day flag and time, forces the environment back, and
                // restores the camera distance and the auto pickup flag.
                if (env != null)
                {
                    env.m_debugTimeOfDay = oldDebugTimeOfDay;
                    env.m_debugTime = oldDebugTime;
                    env.SetForceEnvironment("");
                }
                if (cam != null)
                {
                    cam.m_distance = oldCamDistance;
                }
                Player.m_enableAutoPickup = oldAutoPickup;
            }

            // Destroys every object still in the list with the same networked-or-local rule.
            // Entries that were already destroyed compare equal to null and are skipped.
            foreach (GameObject go in spawned)
            {
                if (go != null)
                {
                    ZNetView view = go.GetComponent<ZNetView>();
                    if (view != null && view.IsValid())
                    {
                        ZNetScene.instance.Destroy(go);
                    }
                    else
                    {
                        UnityEngine.Object.Destroy(go);
                    }
                }
            }
            yield return W(1f);

            // ErrStart at the top and ErrStop here enclose the whole step, and ErrStop's result
            // goes into the summary next to the failure count.
            Clear(p);
            Line("  props: " + (acBad != 0 ? acBad.ToString() + " FAIL(s)" : "OK") + "; errors: " + ErrStop());
        }
    }
}
