/*
 * Runs the props self-test as a coroutine. It moves the player onto open ground at least 75 m from
 * a fixed temple position and clears two stages ahead of them. It then builds each named prop set
 * in turn, steps it through its listed states, checks its parts, collider, size and materials, and
 * takes pictures. Quest item prefabs are then dropped beside the props and inspected, followed by
 * both burial-ship hulls with every cargo. Time of day, weather, camera distance and auto pickup
 * are overridden for the run and restored in a finally block, and every spawned object is tracked
 * in one list so leftovers can be destroyed at the end.
 */
using PassiveTree.Encounters;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Builds every prop set and both burial-ship hulls on a cleared stage in front of the player,
        /// checks them and takes pictures of them, then counts the failed checks.
        /// </summary>
        static IEnumerator Props(Player p, string only)
        {
            ErrStart();
            // acBad is zeroed here and printed in the closing summary line, so that line covers
            // only this run.
            acBad = 0;
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);

            // stand away from the start temple, so the stages are not built on it
            Layout.Forget();
            Vector3 temple = new Vector3(-67f, 49f, 240f);
            Vector3 origin = p.transform.position;
            float ground;
            // Within 60 m of the temple the player is pushed out to 75 m along the same horizontal
            // bearing. For example, a player at (-67, 49, 260) gives away (0, 0, 20) and a new
            // origin at (-67, y, 315).
            if (Utils.DistanceXZ(origin, temple) < 60f)
            {
                Vector3 away = origin - temple;
                away.y = 0f;
                // A player standing almost exactly over the temple leaves away near zero, which
                // has no usable direction to normalize, so world forward is used instead.
                if (away.sqrMagnitude < 1f)
                {
                    away = Vector3.forward;
                }
                origin = temple + away.normalized * 75f;
                // If the ground lookup fails, origin keeps its previous height.
                if (ZoneSystem.instance.GetSolidHeight(origin, out ground, 1000))
                {
                    origin.y = ground;
                }
                Move(p, origin + Vector3.up * 0.3f);
                yield return W(2f);
            }

            Vector3 forward = Fw(p);
            // side is horizontal and at right angles to forward. It lays the quest items out in a
            // row and shifts the ship viewpoint off the ship's axis.
            Vector3 side = Vector3.Cross(Vector3.up, forward);
            // The prop stage sits 8 m ahead and the ship stage 26 m ahead. Each one is dropped
            // onto solid ground when a height is found.
            Vector3 propStage = origin + forward * 8f;
            if (ZoneSystem.instance.GetSolidHeight(propStage, out ground, 1000))
            {
                propStage.y = ground;
            }
            Vector3 shipStage = origin + forward * 26f;
            if (ZoneSystem.instance.GetSolidHeight(shipStage, out ground, 1000))
            {
                shipStage.y = ground;
            }
            // PropsClear is given radii of 14 and 18 around the two stages. The sum of its return
            // values is the count printed in the line below.
            int cleared = PropsClear(propStage, 14f) + PropsClear(shipStage, 18f);
            Line(string.Format("  props stage {0}, ship stage {1}, {2:0} m from the start temple, cleared {3} trees/rocks/bushes",
                propStage.ToString("F0"), shipStage.ToString("F0"), Utils.DistanceXZ(propStage, temple), cleared));

            List<GameObject> spawned = new List<GameObject>();
            EnvMan env = EnvMan.instance;
            // The current values are saved for the finally block. The fallbacks used when env or
            // cam is null are never written back, because each restore is guarded by the same null
            // check.
            bool oldDebugTimeOfDay = env != null ? env.m_debugTimeOfDay : false;
            float oldDebugTime = env != null ? env.m_debugTime : 0.5f;
            GameCamera cam = GameCamera.instance;
            float oldCamDistance = cam != null ? cam.m_distance : 4f;
            bool oldAutoPickup = Player.m_enableAutoPickup;
            // Auto pickup stays off while the quest items lie on the ground next to the player.
            // Without this, a drop could vanish before it is checked.
            Player.m_enableAutoPickup = false;
            if (env != null)
            {
                env.m_debugTimeOfDay = true;
                // Time of day is pinned at 0.45 with Clear weather, so every picture in the run is
                // lit the same way.
                env.m_debugTime = 0.45f;
                env.SetForceEnvironment("Clear");
            }
            yield return W(1f);

            try
            {
                // every prop set, in each of its states
                string[] names = PropSetNames;
                for (int n = 0; n < names.Length; n++)
                {
                    string name = names[n];
                    // With an empty filter or "all", every set runs. Any other value keeps only
                    // the names that start with it, so "prop-t" keeps both prop-treasure-chest and
                    // prop-trap-plate.
                    if (only.Length > 0 && only != "all" && !name.StartsWith(only))
                    {
                        continue;
                    }
                    GameObject holder = new GameObject("PT_PropTest_" + name);
                    holder.transform.position = propStage;
                    // The holder turns the set back toward the origin. The set is built at zero
                    // offset and identity rotation under it, so the holder alone places and turns
                    // it.
                    holder.transform.rotation = Quaternion.LookRotation(-forward);
                    spawned.Add(holder);
                    PropSet set = PropSet.Build(name, holder.transform, Vector3.zero, Quaternion.identity, 1f, null, null, false);
                    Ac(set != null, name + ": built");
                    // A set that fails to build loses its holder at once and is taken off spawned,
                    // so the final sweep does not visit it again.
                    if (set == null)
                    {
                        UnityEngine.Object.Destroy(holder);
                        spawned.Remove(holder);
                        continue;
                    }
                    yield return W(0.4f);

                    int parts = set.Parts.Count();
                    // Inactive children are included, but only renderers whose enabled flag is set
                    // are counted. The material count is distinct across all renderers and skips
                    // null slots.
                    int renderers = set.GetComponentsInChildren<Renderer>(true).Count(r => r.enabled);
                    int materials = set.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials).Where(m => m != null).Distinct().Count();
                    int components = set.GetComponentsInChildren<Component>(true).Length;
                    Bounds bounds = set.LocalBounds(null);
                    BoxCollider col = set.GetComponent<BoxCollider>();
                    string colliderMeta;
                    // Only a "collider" meta value of "off" (surrounding spaces ignored) means no
                    // box collider is expected. Any other value, or no entry at all, requires a
                    // BoxCollider more than 0.03 tall.
                    bool noCollider = set.L.Meta.TryGetValue("collider", out colliderMeta) && colliderMeta.Trim() == "off";
                    Ac(set.Complete, string.Format("{0}: every part found ({1} parts, {2} renderers, {3} materials, {4} components)", name, parts, renderers, materials, components));
                    Ac(noCollider ? col == null : (col != null && col.size.y > 0.03f),
                        name + ": collider " + (noCollider ? "none (decor/hand prop)" : (col != null ? "box " + col.size.ToString("0.00") : "MISSING")));
                    // The local bounds must have a diagonal between 0.1 and 12. These are the same
                    // bounds later passed to Views and Lights.
                    Ac(bounds.size.magnitude > 0.1f && bounds.size.magnitude < 12f,
                        string.Format("{0}: size {1} min y {2:0.00}", name, bounds.size.ToString("0.00"), bounds.min.y));

                    string statesMeta;
                    // The "states" meta entry is split on spaces with empty pieces dropped.
                    // Without the entry there is a single empty state, which means the set is
                    // pictured as built and logged as "-".
                    string[] states = set.L.Meta.TryGetValue("states", out statesMeta)
                        ? statesMeta.Split(' ').Where(s => s.Length > 0).ToArray()
                        : new string[] { "" };
                    // Broken materials are collected as a set over all states, so each one is
                    // reported once per prop set after the loop.
                    HashSet<string> broken = new HashSet<string>();
                    for (int k = 0; k < states.Length; k++)
                    {
                        string state = states[k];
                        if (state.Length > 0)
                        {
                            set.Show(state, true);
                            yield return W(1f);
                        }
                        foreach (string material in set.BrokenMaterials())
                        {
                            broken.Add(material);
                        }
                        int shown = set.Parts.Count(g => g != null && g.activeInHierarchy);
                        Line(string.Format("  {0} [{1}]: {2} parts shown", name, state.Length > 0 ? state : "-", shown));
                        if (name == "prop-treasure-chest")
                        {
                            Transform lid = set.Group("lid");
                            // The chest lid must turn more than 20 degrees from identity in the
                            // "open" state and less than 1 degree in every other state. A missing
                            // lid group fails both cases.
                            Ac(lid != null && (state == "open"
                                    ? Quaternion.Angle(lid.localRotation, Quaternion.identity) > 20f
                                    : Quaternion.Angle(lid.localRotation, Quaternion.identity) < 1f),
                                "chest lid " + state + ": " + (lid != null ? Quaternion.Angle(lid.localRotation, Quaternion.identity).ToString("0") : "-") + " deg on the hinge");
                        }
                        if (name == "prop-trap-plate")
                        {
                            Transform teeth = set.Group("teeth");
                            // The teeth must sit above -0.05 in the "strike" state and below -0.5
                            // in every other state.
                            Ac(teeth != null && (state == "strike" ? teeth.localPosition.y > -0.05f : teeth.localPosition.y < -0.5f),
                                "stone teeth " + state + ": y " + (teeth != null ? teeth.localPosition.y.ToString("0.00") : "-"));
                        }
                        // Sets with one or two states get full views in every state. With three
                        // states, such as closed, open, broken, only the first and last get them.
                        bool allViews = states.Length <= 2 || state == states[0] || state == states[states.Length - 1];
                        yield return Views(p, set.transform, bounds, name + (state.Length > 0 ? "-" + state : ""), allViews);
                    }
                    Ac(broken.Count == 0, name + ": no material that cannot draw" + (broken.Count > 0 ? " - " + string.Join("; ", broken) : ""));
                    // After the state tour, the set returns to its first listed state before the
                    // light pictures are taken.
                    if (states[0].Length > 0)
                    {
                        set.Show(states[0], false);
                    }
                    yield return Lights(p, set.transform, bounds, name);
                    UnityEngine.Object.Destroy(holder);
                    spawned.Remove(holder);
                    yield return W(0.3f);
                }

                // the quest items, dropped on the ground beside the props
                if (only.Length == 0 || only == "all" || only == "items")
                {
                    // The items lie in a row beside the prop stage, ArenaFlat apart along side.
                    // Slot 0 starts at itemRow, so with three items the middle one sits at itemRow
                    // + side * ArenaFlat.
                    Vector3 itemRow = propStage - side * ArenaFlat;
                    int slot = 0;
                    List<GameObject> drops = new List<GameObject>();
                    string[] ids = new string[] { "PoV_HallsRelic", "PoV_TreasureMap_Meadows", "PoV_TreasureMapRead" };
                    for (int i = 0; i < ids.Length; i++)
                    {
                        string id = ids[i];
                        // The registered lookup is tried first, then a name match over the item
                        // list.
                        GameObject prefab = ObjectDB.instance.GetItemPrefab(id)
                            ?? ObjectDB.instance.m_items.FirstOrDefault(g => g != null && g.name == id);
                        Ac(prefab != null, "item " + id + ": registered");
                        if (prefab == null)
                        {
                            continue;
                        }
                        Transform model = prefab.transform.Find("pov-model");
                        // Each item prefab must carry a child named pov-model with at least one
                        // renderer.
                        Ac(model != null && model.GetComponentsInChildren<Renderer>(true).Any(),
                            string.Format("item {0}: wears its own model ({1} renderers)", prefab.name, model != null ? model.GetComponentsInChildren<Renderer>(true).Length : 0));
                        // Drops spawn 0.6 m up so they fall and settle onto the ground before the
                        // checks below.
                        GameObject drop = UnityEngine.Object.Instantiate(prefab, itemRow + side * (slot++ * ArenaFlat) + Vector3.up * 0.6f, Quaternion.identity);
                        spawned.Add(drop);
                        drops.Add(drop);
                    }
                    yield return W(2.5f);

                    // The camera aims at the middle slot, from 2.4 m behind along forward, so all
                    // three drops fit in one picture.
                    Vector3 lookAt = itemRow + side * ArenaFlat;
                    if (cam != null)
                    {
                        cam.m_distance = 2.5f;
                    }
                    Vector3 stand = lookAt - forward * 2.4f;
                    if (ZoneSystem.instance.GetSolidHeight(stand, out ground, 1000))
                    {
                        stand.y = ground;
                    }
                    Move(p, stand + Vector3.up * 0.2f);
                    // Adding a downward component to the look direction tilts the view toward the
                    // items on the ground.
                    p.SetLookDir((lookAt - stand + Vector3.down * 1f).normalized, 0f);
                    yield return W(1f);
                    yield return Shot("items-ground", 0.3f);

                    foreach (GameObject drop in drops)
                    {
                        // A drop that no longer exists counts as a failure and is skipped.
                        if (drop == null)
                        {
                            Ac(false, "an item drop vanished (picked up?)");
                            continue;
                        }
                        Collider collider = drop.GetComponentInChildren<Collider>();
                        PropSet model = drop.GetComponentInChildren<PropSet>();
                        BoxCollider box = collider as BoxCollider;
                        Ac(collider != null && collider.enabled && model != null,
                            string.Format("{0}: lies on its collider {1}, y {2:0.00} over the ground, {3} model parts",
                                drop.name,
                                box != null ? box.size.ToString("0.00") : "-",
                                drop.transform.position.y - itemRow.y,
                                model != null ? model.Parts.Count() : 0));
                    }
                    // The relic must also fit into the inventory. It is removed again at once, so
                    // it does not stay in the inventory after the test.
                    ItemDrop.ItemData relic = Give(p, "PoV_HallsRelic");
                    Ac(relic != null, "relic goes into the inventory");
                    if (relic != null)
                    {
                        p.GetInventory().RemoveItem(relic);
                    }
                    foreach (GameObject drop in drops)
                    {
                        if (drop == null)
                        {
                            continue;
                        }
                        // Networked drops with a valid ZNetView are removed through ZNetScene. Any
                        // other object is removed with the plain Unity destroy call.
                        ZNetView nview = drop.GetComponent<ZNetView>();
                        if (nview != null && nview.IsValid())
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

                // both hulls, main and compact, with each cargo
                if (only.Length == 0 || only == "all" || only.StartsWith("burial"))
                {
                    bool[] hulls = new bool[] { false, true };
                    for (int h = 0; h < hulls.Length; h++)
                    {
                        bool compact = hulls[h];
                        // Cargo values 0 through 5 are cast to BurialShip.Cargo. The label uses
                        // the enum's lower-case name, for example ship-main- followed by that
                        // name.
                        for (int cargo = 0; cargo < 6; cargo++)
                        {
                            string label = (compact ? "ship-compact-" : "ship-main-") + ((BurialShip.Cargo)cargo).ToString().ToLowerInvariant();
                            // The ship's yaw comes from the same reversed forward used for the
                            // props, so it faces back toward the origin.
                            var ship = BurialShip.SpawnAt(shipStage, Quaternion.LookRotation(-forward).eulerAngles.y, (BurialShip.Cargo)cargo, BurialShip.Hazard.None, 3, compact);
                            // The spawned ship must report the same compact flag that was
                            // requested.
                            Ac(ship != null && ship.Compact == compact, label + ": placed");
                            if (ship == null)
                            {
                                continue;
                            }
                            spawned.Add(ship.gameObject);
                            yield return W(ArenaFlat);

                            PropSet hull = ship.GetComponentInChildren<PropSet>();
                            Ac(hull != null && hull.Complete,
                                string.Format("{0}: hull, chains, seal and cargo found ({1} parts)", label, (object)hull == null ? (int?)null : hull.Parts.Count()));
                            if (hull != null)
                            {
                                // The first part whose name contains "hull" stands in for the bow.
                                // Its world bounds must reach more than LumShare above the ship
                                // stage's ground height.
                                GameObject bow = hull.Parts.FirstOrDefault(g => g != null && g.name.Contains("hull"));
                                Bounds body = bow != null ? PropsWorldBounds(bow) : default(Bounds);
                                Ac(bow != null && body.max.y > shipStage.y + LumShare,
                                    label + ": the hull stands " + (bow != null ? (body.max.y - shipStage.y).ToString("0.00") : "-") + " m over the ground (its bow)");
                                List<string> brokenMaterials = hull.BrokenMaterials();
                                Ac(brokenMaterials.Count == 0,
                                    label + ": no material that cannot draw" + (brokenMaterials.Count > 0 ? " - " + string.Join("; ", brokenMaterials.Distinct()) : ""));
                            }
                            if (cam != null)
                            {
                                cam.m_distance = 7f;
                            }
                            // The viewpoint sits 12 m out along the ship's own forward and 3 m to
                            // the side, looking at a point 0.8 m above the stage.
                            Vector3 viewpoint = shipStage + ship.transform.forward * 12f + side * 3f;
                            if (ZoneSystem.instance.GetSolidHeight(viewpoint, out ground, 1000))
                            {
                                viewpoint.y = ground;
                            }
                            Move(p, viewpoint + Vector3.up * 0.3f);
                            p.SetLookDir((shipStage + Vector3.up * 0.8f - viewpoint).normalized, 0f);
                            yield return W(ArenaFlat);
                            yield return Shot(label, 0.3f);

                            // Only the first cargo of each hull goes through the four extra
                            // states. Each state gets its own picture, and the "taken" state must
                            // show no active part whose name contains "chain".
                            if (cargo == 0 && hull != null)
                            {
                                string[] shipStates = new string[] { "woken", "defeated", "taken", "empty" };
                                for (int s = 0; s < shipStates.Length; s++)
                                {
                                    string state = shipStates[s];
                                    hull.Show(state, true);
                                    yield return W(0.8f);
                                    yield return Shot((compact ? "ship-compact-" : "ship-main-") + state, 0.2f);
                                    // the chains are gone once the ship is taken
                                    if (state == "taken")
                                    {
                                        Ac(!hull.Parts.Any(g => g != null && g.activeInHierarchy && g.name.Contains("chain")), label + " taken: the chains are down");
                                    }
                                }
                                // The hull is set back to "sealed" after the tour. Only the main
                                // hull then gets the full set of views.
                                hull.Show("sealed", true);
                                if (!compact)
                                {
                                    yield return Views(p, hull.transform, hull.LocalBounds(null), "ship-sealed", true);
                                }
                            }
                            ZNetScene.instance.Destroy(ship.gameObject);
                            spawned.Remove(ship.gameObject);
                            yield return W(0.5f);
                        }
                    }
                }
            }
            finally
            {
                // Auto pickup, camera distance and the saved time of day are put back even if the
                // body throws, and SetForceEnvironment is called once more.
                Player.m_enableAutoPickup = oldAutoPickup;
                if (cam != null)
                {
                    cam.m_distance = oldCamDistance;
                }
                if (env != null)
                {
                    env.m_debugTimeOfDay = oldDebugTimeOfDay;
                    env.m_debugTime = oldDebugTime;
                    env.SetForceEnvironment("");
                }
            }

            // This sweep destroys whatever is still listed. Objects already destroyed compare
            // equal to null and are skipped.
            foreach (GameObject go in spawned)
            {
                if (go == null)
                {
                    continue;
                }
                ZNetView nview = go.GetComponent<ZNetView>();
                if (nview != null && nview.IsValid())
                {
                    ZNetScene.instance.Destroy(go);
                }
                else
                {
                    UnityEngine.Object.Destroy(go);
                }
            }
            yield return W(1f);

            Clear(p);
            // The summary prints the value of acBad, or OK when it is zero, followed by the value
            // returned from ErrStop.
            Line("  props: " + (acBad != 0 ? acBad.ToString() + " FAIL(s)" : "OK") + "; errors: " + ErrStop());
        }
    }
}
