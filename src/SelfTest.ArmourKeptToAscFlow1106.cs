/*
 * Runs in-game self-test steps as coroutines against the local player, each one printing its
 * results through Line and bracketed by ErrStart and ErrStop, whose count ends the summary.
 * ClearArena empties a circle around a point of resources, untamed creatures and built litter,
 * with ArenaLitter deciding which loaded objects count as litter. The steps check armour values on
 * stock chests, branding of every unique, and the class-altar flow with its coin costs and oath
 * breaking. They also check treasure map icons and the timing of the leap impact against landing.
 * The altar step saves the player's custom data first and restores it in a finally block, and the
 * camera shot restores the camera the same way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Encounters;
using PassiveTree.Encounters.Halls;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>Clears the staging arena around a point: trees, logs,
        /// rocks, destructibles and power altars nearby, creatures that are
        /// neither players nor tamed, and the built pieces and props.</summary>
        private static int ClearArena(Vector3 at)
        {
            int removed = 0;
            // The sphere is centred one unit above the point, with a radius of 28, so objects
            // standing on the ground fall inside it.
            foreach (Collider col in
                     Physics.OverlapSphere(at + Vector3.up, 28f))
            {
                if (col == null)
                    continue;
                // The chain of ?? takes the first kind found up the parent chain, in this order,
                // so an object with several of these components is handled through the earliest
                // one listed.
                Component res = (Component)
                               col.GetComponentInParent<TreeBase>()
                               ?? (Component)col.GetComponentInParent<TreeLog>()
                               ?? (Component)col.GetComponentInParent<MineRock5>()
                               ?? (Component)col.GetComponentInParent<MineRock>()
                               ?? (Component)col.GetComponentInParent<Destructible>()
                               ?? (Component)col.GetComponentInParent<PowerAltar.Altar>();
                if (res == null || res.GetComponentInParent<Player>() != null)
                    continue;
                // The network view is looked up on the same object as the found component; a
                // resource without a valid view there is left alone.
                ZNetView nview = res.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid())
                    continue;
                // Ownership is claimed before the destroy call so that this client holds the
                // object's network record when the scene removes it.
                nview.ClaimOwnership();
                ZNetScene.instance.Destroy(res.gameObject);
                removed++;
            }

            // Loops over a copy, so destroying characters does not change the collection being
            // looped over.
            foreach (Character ch in Character.GetAllCharacters().ToArray())
            {
                if (ch == null || ch.IsPlayer() || ch.IsTamed())
                    continue;
                // Creatures use a wider 42-unit reach than the 28-unit sphere, measured in full 3D
                // from the point itself rather than from one unit above it.
                if (Vector3.Distance(ch.transform.position, at) > 42f)
                    continue;
                ZNetView nview = ch.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid())
                    continue;
                nview.ClaimOwnership();
                ZNetScene.instance.Destroy(ch.gameObject);
                removed++;
            }

            // Built pieces and props are counted by a separate pass, which adds nothing outside
            // the test world.
            removed += ClearArenaBuilt(at);
            return removed;
        }

        /// <summary>Whether a loaded object is a piece of the dev battleground
        /// rather than the world – built pieces and their props, known via
        /// Piece or WearNTear, smoke balls and pickables, known by the name.
        /// Altars, hall gates with a site, and everything under a player, a
        /// character, terrain or a location, are left alone.</summary>
        private static bool ArenaLitter(GameObject go)
        {
            if (go == null)
                return false;
            // Anything under a player or any character is kept, so equipment and attachments are
            // never removed as litter.
            if (go.GetComponentInParent<Player>() != null
                || go.GetComponentInParent<Character>() != null)
                return false;
            // Zone roots, terrain heightmaps and terrain modifications are part of the world, not
            // the arena, and are kept.
            if (go.name.StartsWith("_Zone")
                || go.GetComponentInChildren<Heightmap>() != null
                || go.GetComponentInParent<Heightmap>() != null
                || go.GetComponentInParent<TerrainComp>() != null)
                return false;
            if (go.GetComponentInParent<LocationProxy>() != null
                || go.GetComponentInParent<Location>() != null
                || go.GetComponentInParent<ZoneSystem>() != null)
                return false;
            string prefab = Utils.GetPrefabName(go);
            // A hall gate counts as litter only when its network record has no "h.gsite" value
            // made of two signed integers joined by an underscore. For example "-3_12" keeps the
            // gate, while an empty value or a missing record marks it for removal.
            if (prefab.StartsWith("PoV_HallsGate"))
            {
                ZDO z = go.GetComponent<ZNetView>()?.GetZDO();
                return !System.Text.RegularExpressions.Regex.IsMatch(
                    z != null ? z.GetString("h.gsite", "") : "",
                    @"^-?\d+_-?\d+$");
            }

            // Any prefab with "altar" in its name, in any case, is kept. This check comes after
            // the gate check, so gates are decided by their site value alone.
            if (prefab.IndexOf("altar", StringComparison.OrdinalIgnoreCase) >= 0)
                return false;
            return go.GetComponent<Piece>() != null
                   || go.GetComponent<WearNTear>() != null
                   || prefab == "SmokeBall"
                   || prefab.StartsWith("Pickable_");
        }

        private static int ClearArenaBuilt(Vector3 at)
        {
            // Works only in the world named by World, and returns zero when no network instance
            // exists.
            if (ZNet.instance == null || ZNet.instance.GetWorldName() != World)
                return 0;

            // The set keeps each object once even if it turns up more than once, and it is filled
            // completely before any removal begins.
            HashSet<GameObject> roots = new HashSet<GameObject>();
            Dictionary<string, int> names =
                new Dictionary<string, int>();
            // The squared radius is compared with sqrMagnitude, which avoids a square root. The 28
            // matches the sphere used in ClearArena.
            float r2 = 28f * 28f;
            foreach (ZNetView v in UnityEngine.Object
                                   .FindObjectsByType<ZNetView>(
                                       FindObjectsSortMode.None))
            {
                if (v == null || !v.IsValid())
                    continue;
                GameObject go = v.gameObject;
                if (roots.Contains(go))
                    continue;
                // The offset is passed through RcFlat before the distance check, and the cheap
                // distance test comes before the costlier parent searches in ArenaLitter.
                if ((RcFlat(go.transform.position - at)).sqrMagnitude > r2
                    || !ArenaLitter(go))
                    continue;
                roots.Add(go);
                Count(names, go);
            }

            int removed = 0;
            foreach (GameObject go in roots)
            {
                // Only objects that Remove reports as removed are counted.
                if (Remove(go))
                    removed++;
            }

            // A report line, with the tally of names, is printed only when something was removed.
            if (removed > 0)
                Line($"  test arena: removed {removed} built piece(s)/prop(s)"
                   + Names(names));
            return removed;
        }

        private static System.Collections.IEnumerator ArmourKeptStep(
            Player p)
        {
            // Fails a chest when its armour now differs from the original armour value at quality
            // 1, and prints its other defence values alongside.
            ErrStart();
            int bad = 0;
            Line(string.Format(
                "  armourkept knob equipment.armour.kept = {0:0.##} (expected 1)",
                Tunables.Of("equipment.armour.kept")));
            foreach (string pref in new[]
                     { "ArmorLeatherChest", "ArmorTrollLeatherChest",
                       "ArmorMageChest", "ArmorRootChest", "ArmorIronChest" })
            {
                // The null-conditional chain yields null when the prefab or its ItemDrop is
                // missing. Such a chest is reported and skipped, and it does not add to the
                // problem count.
                ItemDrop.ItemData src = ObjectDB.instance
                                            .GetItemPrefab(pref)
                                            ?.GetComponent<ItemDrop>()
                                            ?.m_itemData;
                if (src == null)
                {
                    Line($"  armourkept {pref}: no item");
                    continue;
                }
                // Works on a copy of the prefab's item data, and gives the copy its prefab before
                // both lookups at quality 1.
                ItemDrop.ItemData item = src.Clone();
                item.m_dropPrefab = ObjectDB.instance.GetItemPrefab(pref);
                float vanilla = EquipmentDefences.OriginalArmour(item, 1);
                DefenceValues now = EquipmentDefences.Of(item, 1);
                // A tolerance of 0.01 absorbs float rounding: an original value of 14 passes with
                // 14.004 now but fails with 14.02.
                bool ok = Math.Abs(now.Armour - vanilla) < 0.01f;
                if (!ok)
                    bad++;
                Line(string.Format(
                    "  armourkept {0} q1: base {1}, vanilla armour {2:0.#}, now armour {3:0.#}, evasion {4:0.#}, rune shield {5:0.#} (expected armour = vanilla){6}",
                    pref, EquipmentDefences.Kind(item), vanilla, now.Armour,
                    now.Evasion, now.RuneShield, ok ? "" : "  ! FAIL"));
            }

            Line("  armourkept: " +
                 (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
            // Everything runs in one frame, but it stays an iterator so it can be run like the
            // other steps.
            yield break;
        }

        private static System.Collections.IEnumerator AscendUniques1108Step(
            Player p)
        {
            ErrStart();
            // The counter is reset here and read by the final summary line.
            acBad = 0;
            Clear(p);
            yield return W(0.1f);
            // The catalog is made ready before Uniques is read.
            Loot.LootCatalog.Ensure();
            int done = 0, levelOnly = 0, late = 0, jewels = 0;
            List<string> bad = new List<string>();
            // Loops over a snapshot of the unique list.
            foreach (Loot.LootCatalog.EntryDef d in
                     Loot.LootCatalog.Uniques.ToArray())
            {
                ItemDrop.ItemData it = Give(p, d.Id);
                if (it == null)
                {
                    bad.Add(d.Id + ": not given");
                    continue;
                }

                // Jewels must refuse the brand. They are removed from the inventory whether or not
                // they pass.
                if (Jewels.Is(it))
                {
                    jewels++;
                    if (Loot.ItemAscension.CanApply("PT_BrandFader", it, out string _))
                        bad.Add(d.Id + ": a jewel accepts a brand");
                    ((Humanoid)p).GetInventory().RemoveItem(it);
                    continue;
                }

                // Mod descriptions are sorted so the before-and-after comparison ignores order.
                string[] before = ItemAffixes.Mods(it).Select(StatText.DescribeMod).OrderBy(x => x).ToArray();
                float dmg0 = Loot.ItemAscension.CombatDamage(it.GetDamage()),
                    arm0 = it.GetArmor(), blk0 = it.GetBaseBlockPower();
                // A refusal is a problem unless the item's biome is DeepNorth; those items are
                // only counted as already of the last biome.
                if (!Loot.ItemAscension.CanApply("PT_BrandFader", it, out string refused))
                {
                    if (Loot.ItemAscension.BiomeOf(it) == Heightmap.Biome.DeepNorth)
                        late++;
                    else
                        bad.Add(d.Id + ": refused «" + refused + "»");
                    ((Humanoid)p).GetInventory().RemoveItem(it);
                    continue;
                }

                if (!Loot.ItemAscension.Apply("PT_BrandFader", it, out string why))
                {
                    bad.Add(d.Id + ": apply failed «" + why + "»");
                    ((Humanoid)p).GetInventory().RemoveItem(it);
                    continue;
                }

                var a = Loot.ItemAscension.Of(it);
                string[] after = ItemAffixes.Mods(it).Select(StatText.DescribeMod).OrderBy(x => x).ToArray();
                float dmg1 = Loot.ItemAscension.CombatDamage(it.GetDamage()),
                    arm1 = it.GetArmor(), blk1 = it.GetBaseBlockPower();
                // Both lists are sorted, so any difference means a mod was lost or gained. The
                // message shows at most two of each.
                if (!before.SequenceEqual(after))
                    bad.Add(d.Id + ": properties changed: " + string.Join(" / ", before.Except(after).Take(2)) + " -> " + string.Join(" / ", after.Except(before).Take(2)));
                if (a == null)
                    bad.Add(d.Id + ": no ascension record");
                else if (a.LevelOnly)
                    levelOnly++;
                else if (dmg1 <= dmg0 && arm1 <= arm0 && blk1 <= blk0)
                    bad.Add($"{d.Id}: numbers did not rise (damage {dmg0:0.#} -> {dmg1:0.#}, armour {arm0:0.#} -> {arm1:0.#}, block {blk0:0.#} -> {blk1:0.#})");
                // Once branded, the item must refuse a second brand.
                if (Loot.ItemAscension.CanApply("PT_BrandFader", it, out string _))
                    bad.Add(d.Id + ": a second brand is accepted");
                done++;
                ((Humanoid)p).GetInventory().RemoveItem(it);
                // Yields a frame after every ten branded items, so that a long catalog is spread
                // over several frames.
                if (done % 10 == 0)
                    yield return null;
            }

            Line($"  uniques {Loot.LootCatalog.Uniques.Count}: ascended {done} ({levelOnly} item level only), already of the last biome {late}, unique jewels refused {jewels}");
            // At most 30 problems are printed; the final check still uses the full count.
            foreach (string b in bad.Take(30))
                Line("  ! " + b);
            Ac(done > 0 && bad.Count == 0, $"every unique takes a brand and keeps its properties: {bad.Count} problems");
            Clear(p);
            Line("  ascuniques: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        private static System.Collections.IEnumerator AscFlow1106Step(Player p)
        {
            ErrStart();
            // The counter is reset here and read by the summary line at the end.
            exBad = 0;
            Clear(p);
            Rows();
            yield return W(ArenaBumpsMax);
            // Missing keys leave these values null, and the finally block then removes the key
            // instead of restoring a value.
            p.m_customData.TryGetValue("pt.path", out string had);
            p.m_customData.TryGetValue("pt.sub.active", out string hadKey);
            p.m_customData.TryGetValue("pt.halls.marks", out string hadMarks);
            bool hadPath = Subclasses.AnyPath;
            // AnyPath is saved and forced off for the step, then put back in the finally block.
            Subclasses.AnyPath = false;
            Inventory inv = ((Humanoid)p).GetInventory();
            try
            {
                // With the Dreng's path chosen, the altar's classes are the
                // Dreng's.
                p.m_customData["pt.path"] = "dreng";
                p.m_customData.Remove("pt.sub.active");
                p.m_customData["pt.halls.marks"] = "1";
                List<ClassTrees.Def> list =
                    HallsClassWindow.Classes;
                // Passes only if the list is not empty and every class in it resolves to the
                // "dreng" path.
                Ex(list.Count > 0 && list.All(d => Subclasses.PathOf(Subclasses.Find(d.Key)) == "dreng"),
                    "the altar's classes are the Dreng's only: " + string.Join(AgComma, list.Select(d => d.Key).ToArray()));
                Ex(!list.Exists(d => d.Key == "asc-forge-master"),
                    "the Steelskaldr is no longer the Dreng's");
                Ex(HallsClassWindow.Offers(p), "no class: the altar offers one");
                // With the marks value set to "1", exactly two points are expected.
                Ex(HallsPoints.Granted(p) == 2, "two points granted: " + HallsPoints.Granted(p));
                List<ClassTrees.Def> open = list
                    .Where(d => !HallsClassWindow.Locked(d)).ToList();
                ClassTrees.Def a = open[0];
                ClassTrees.Choose(p, a.Key);
                Ex(ClassTrees.Chosen(p) == a.Key && HallsClassWindow.Offers(p),
                    "a class with no node taken: the altar still offers a change");
                // Once a node is taken the altar offers no change; taking the
                // node back costs coins.
                ClassTrees.ClassNode node = a.Nodes.First(n =>
                    !n.Start && ClassTrees.Check(p, a, n) == ClassTrees.Can.Yes);
                Ex(ClassTrees.Toggle(a, node)
                   && ClassTrees.Spent(a, ClassTrees.Choices(p, a)) == 1, "a node taken");
                Ex(!HallsClassWindow.Offers(p),
                    "a node taken: no offer");
                // The refund is expected to equal five tree points: with a CostPerPoint of 20,
                // taking a node back would cost 100 coins.
                int refund = ClassTrees.RefundCost(1);
                Ex(refund == Progress.CostPerPoint * 5,
                   $"class node refund {refund}, a tree point {Progress.CostPerPoint}");
                // All coins are removed so that taking the node back must be refused.
                inv.RemoveItem("$item_coins",
                    inv.CountItems("$item_coins"));
                if (refund > 0)
                {
                    Ex(!ClassTrees.Toggle(a, node)
                       && ClassTrees.Spent(a, ClassTrees.Choices(p, a)) == 1,
                        "no coins: the node stays");
                }
                // Exactly the refund is added, so taking the node back must spend it down to zero
                // coins.
                if (refund > 0)
                    inv.AddItem("Coins", refund, 1, 0, 0L, "", false, false);
                Ex(ClassTrees.Toggle(a, node) && inv.CountItems("$item_coins") == 0,
                    "coins paid: the node comes back");
                Ex(HallsClassWindow.Offers(p),
                    "nothing taken again: the offer is back");
                // Breaking the oath at the path altar: refused while the
                // class holds a node; once it holds none, path and class are
                // cleared, the two points stay and the coins are taken.
                Progress pg = Progress.Current;
                // Allocations are copied here and put back after the oath is broken.
                HashSet<string> saved =
                    new HashSet<string>(pg.Allocated);
                // A bare object carrying the path altar component stands in for a placed altar,
                // and is destroyed after the two interactions.
                GameObject witnessGo = new GameObject("PT_OathWitness_Test");
                PathAltar.Altar altar = witnessGo
                    .AddComponent<PathAltar.Altar>();
                inv.AddItem("Coins", 500, 1, 0, 0L, "", false, false);
                ClassTrees.Choose(p, a.Key);
                ClassTrees.ClassNode second = a.Nodes.First(n =>
                    !n.Start && ClassTrees.Check(p, a, n) == ClassTrees.Can.Yes);
                ClassTrees.Toggle(a, second);
                // While the class holds a node, the interaction must leave the path set and all
                // 500 coins in place.
                altar.Interact(p, false, false);
                Ex(TreePaths.Chosen != null && inv.CountItems("$item_coins") == 500,
                    "a node in the class: the oath cannot be broken, nothing paid");
                // The refund is added and then spent by taking the node back, leaving 500 coins.
                // Breaking the oath must take all 500, leaving none.
                if (refund > 0)
                    inv.AddItem("Coins", refund, 1, 0, 0L, "", false, false);
                ClassTrees.Toggle(a, second);
                altar.Interact(p, false, false);
                Ex(TreePaths.Chosen == null && ClassTrees.Chosen(p) == null
                   && HallsPoints.Granted(p) == 2
                   && inv.CountItems("$item_coins") == 0,
                    $"oath broken: path {TreePaths.Chosen?.Key}, class {ClassTrees.Chosen(p)}, points {HallsPoints.Granted(p)}");
                UnityEngine.Object.Destroy(witnessGo);
                pg.Allocated.Clear();
                pg.Allocated.UnionWith(saved);
                pg.AfterChange();
                // Breaking the oath cleared the path, so it is set again before the class change
                // is checked.
                p.m_customData["pt.path"] = "dreng";
                // The class change is checked only when a second unlocked class exists. After the
                // change, the class must have a budget of 2.
                if (open.Count > 1)
                {
                    ClassTrees.Choose(p, open[1].Key);
                    Ex(ClassTrees.Chosen(p) == open[1].Key
                       && ClassTrees.Budget(p, open[1]) == 2,
                        $"class changed to {open[1].Key}, budget {ClassTrees.Budget(p, open[1])}");
                }
            }
            finally
            {
                // Runs even if a check throws, so the player's path, class and marks are never
                // left in their test values.
                Subclasses.AnyPath = hadPath;
                if (had != null) p.m_customData["pt.path"] = had;
                else p.m_customData.Remove("pt.path");
                if (hadKey != null) p.m_customData["pt.sub.active"] = hadKey;
                else p.m_customData.Remove("pt.sub.active");
                if (hadMarks != null)
                    p.m_customData["pt.halls.marks"] = hadMarks;
                else
                    p.m_customData.Remove("pt.halls.marks");
            }

            // Each treasure map kind shows its own icon.
            foreach (string kind in TreasureMapKinds.Ids)
            {
                // A fresh copy for each kind. Its icon is read before and after the kind is set,
                // and the two icons must differ.
                ItemDrop.ItemData emptyMap =
                    ObjectDB.instance.GetItemPrefab("PoV_TreasureMapRead")
                        ?.GetComponent<ItemDrop>()?.m_itemData?.Clone();
                // A missing prefab fails once and ends the loop, instead of failing once for every
                // kind.
                if (emptyMap == null) { Ex(false, "no read map prefab"); break; }
                Sprite filled = emptyMap.GetIcon();
                emptyMap.m_customData = new Dictionary<string, string> {
                    { "pt.tmap.kind", kind }
                };
                emptyMap.m_dropPrefab = ObjectDB.instance.GetItemPrefab("PoV_TreasureMapRead");
                Ex(IconRegistry.Maybe("item:PoV_TreasureMap_" + kind) != null && emptyMap.GetIcon() != filled,
                    "treasure map kind " + kind + ": its own icon");
            }

            Clear(p);
            Rows();
            Line("  ascflow1106: " + (exBad == 0 ? "OK" : exBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        private static System.Collections.IEnumerator AscShot(string name, Player p, Vector3 focus, float delay)
        {
            GameCamera gc = GameCamera.instance;
            // With no game camera, the shot is taken as the view stands.
            if (gc == null)
            {
                yield return Shot(name, delay);
                yield break;
            }
            Transform cam = gc.transform;
            // The camera's enabled flag, position and rotation, and the HUD's state, are saved so
            // the finally block can put them back.
            bool was = gc.enabled;
            Vector3 pos = cam.position;
            Quaternion rot = cam.rotation;
            GameObject hud = Hud.instance != null ? Hud.instance.m_rootObject : null;
            bool hudWas = hud != null && hud.activeSelf;
            try
            {
                // The game camera is disabled so its own update does not move the view while the
                // shot is framed.
                gc.enabled = false;
                // Frames the midpoint between a point 1.1 units above the player and a point 0.8
                // units above the focus.
                Vector3 eye = ((Component)p).transform.position + Vector3.up * 1.1f;
                Vector3 tar = focus + Vector3.up * 0.8f;
                Vector3 mid = (eye + tar) * 0.5f;
                Vector3 fwd = tar - eye;
                fwd.y = 0f;
                // When the two points are less than 0.5 units apart on the flat (squared 0.25),
                // the player's facing is used as the forward direction instead.
                if (fwd.sqrMagnitude < 0.25f) fwd = ((Component)p).transform.forward;
                fwd.Normalize();
                Vector3 side = Vector3.Cross(Vector3.up, fwd);
                // The camera sits to the side, behind and above the midpoint, with offsets that
                // grow with the span. For a span of 4 that gives side 4.2, back 2.4, and LumShare
                // plus 0.48 up.
                float span = Mathf.Clamp(Vector3.Distance(eye, tar), 1.5f, 10f);
                Vector3 want = mid + side * (2.4f + span * 0.45f) - fwd *
                               (1.4f + span * 0.25f) + Vector3.up *
                               (LumShare + span * 0.12f);
                // Keeps the camera at least one unit above the terrain height.
                if (ZoneSystem.instance != null)
                {
                    float g = ZoneSystem.instance.GetGroundHeight(want);
                    if (want.y < g + 1f) want.y = g + 1f;
                }

                // The ray from 60 units up also catches pieces and static objects, lifting the
                // camera to one unit above whatever surface lies under it.
                if (Physics.Raycast(want + Vector3.up * 60f,
                        Vector3.down, out RaycastHit hit, 120f,
                        LayerMask.GetMask("terrain", "static_solid",
                                          "Default", "piece"),
                        QueryTriggerInteraction.Ignore)
                    && want.y < hit.point.y + 1f)
                    want.y = hit.point.y + 1f;
                int occ = LayerMask.GetMask("Default", "static_solid",
                    "Default_small", "terrain", "piece");
                // If something blocks the line from the midpoint to the camera, the camera is
                // pulled back to 0.4 units short of the hit, towards the midpoint, and lifted by
                // ArenaBumpsMax.
                if (Physics.Linecast(mid, want, out RaycastHit blocked, occ,
                        QueryTriggerInteraction.Ignore))
                {
                    want = blocked.point
                        + (mid - want).normalized * 0.4f
                        + Vector3.up * ArenaBumpsMax;
                }

                cam.position = want;
                cam.LookAt(mid);
                if (hud != null) hud.SetActive(false);
                yield return Shot(name, delay);
            }
            finally
            {
                // Runs when the iterator ends or is disposed, so that the camera control and the
                // HUD come back.
                gc.enabled = was;
                cam.position = pos;
                cam.rotation = rot;
                if (hud != null) hud.SetActive(hudWas);
            }
        }

        /// <summary>Lays a block of 2x2 stone floors ahead of a point along
        /// the given direction, its top at the given height, and returns the
        /// pieces built.</summary>
        private static List<GameObject> AscBlock(Vector3 from, Vector3 fwd,
            float along, float across, float top)
        {
            List<GameObject> built = new List<GameObject>();
            GameObject plate = ZNetScene.instance.GetPrefab("stone_floor_2x2");
            if (plate == null)
                return built;
            Vector3 sideA = Vector3.Cross(Vector3.up, fwd);
            // Plates are 2 units apart, with centres starting one unit in. For along 8 and across
            // 6, the centres sit at 1, 3, 5 and 7 ahead and at -2, 0 and 2 to the side, which
            // makes 12 plates.
            for (float d = 1f; d < along; d += 2f)
            {
                for (float s = -across / 2f + 1f; s < across / 2f; s += 2f)
                {
                    Vector3 at = from + fwd * d + sideA * s;
                    // Each plate's centre sits half a unit below the requested top.
                    at.y = top - 0.5f;
                    GameObject go = UnityEngine.Object.Instantiate(plate, at,
                        Quaternion.LookRotation(fwd));
                    WearNTear w = go.GetComponent<WearNTear>();
                    // Switched off for each plate, since these floors rest on nothing built
                    // beneath them.
                    if (w != null)
                        w.m_noSupportWear = false;
                    built.Add(go);
                }
            }

            return built;
        }

        private static System.Collections.IEnumerator AscLeapTiming(Player p,
            ItemDrop.ItemData after)
        {
            ItemDrop.ItemData club = GiveRaw(p, "Club");
            if (club == null)
            {
                // A missing club counts as one failure and ends the step before any run.
                qbad++;
                Line("  leap timing: no club  ! FAIL");
                yield break;
            }
            string[] names = { "flat", "short", "long", "uphill", "downhill",
                               "attack-speed" };
            foreach (string name in names)
            {
                // Each run starts from a cleared arena and picks its own direction.
                yield return ToArena(p);
                Vector3 fwd = RcOpen(p, 20f);
                yield return W(ArenaBumpsMax);
                List<GameObject> built = new List<GameObject>();
                // Leap distance is changed by -0.5 for the short run and by +1 for the long run,
                // and is left alone for the others.
                float step = name == "short" ? -0.5f :
                             name == "long" ? 1f : 0f;
                List<Mod> mods = new List<Mod>();
                mods.Add(new Mod(Stat.GiantLeap, 1f, false) {
                    Overs = new[] { Subject.Clubs }
                });
                mods.Add(new Mod(Stat.LeapDistancePct, step, false) {
                    Form = Form.Inc,
                    Overs = new[] { Subject.Slam }
                });
                if (name == "attack-speed")
                    mods.Add(new Mod(Stat.AttackSpeedPct, 0.5f, false) {
                        Form = Form.Inc
                    });
                Rows(mods.ToArray());
                Vector3 ground = ((Component)p).transform.position;
                if (name == "uphill")
                {
                    // Uphill runs build a floor starting 2.5 units ahead, 8 long and 6 wide, with
                    // its top ArenaFlat above the ground.
                    built = AscBlock(ground + fwd * 2.5f, fwd,
                        8f, 6f, ground.y + ArenaFlat);
                }

                if (name == "downhill")
                {
                    // Downhill runs build a 4 by 4 floor from 3 units behind, with its top 1.5 up.
                    // Its plates cover from 3 behind to 1 ahead, so a point 0.5 ahead stands on it
                    // near its front edge.
                    built = AscBlock(ground - fwd * 3f, fwd, 4f, 4f,
                        ground.y + 1.5f);
                    yield return W(0.8f);
                    Vector3 edge = ground + fwd * 0.5f;
                    float gy = ground.y + 1.5f;
                    // The floor's real top is read with a ray. When the ray hits nothing, the
                    // planned height of 1.5 up is used.
                    if (Physics.Raycast(edge + Vector3.up * 6f, Vector3.down,
                            out RaycastHit hit, 10f,
                            LayerMask.GetMask("piece", "Default", "static_solid"),
                            QueryTriggerInteraction.Ignore))
                        gy = hit.point.y;
                    ((Character)p).TeleportTo(
                        new Vector3(edge.x, gy + 0.15f, edge.z),
                        Quaternion.LookRotation(fwd), true);
                    // Waits up to 5 seconds for the teleport to finish.
                    float tp = 0f;
                    while (tp < 5f && ((Character)p).IsTeleporting())
                    {
                        yield return W(0.1f);
                        tp += 0.1f;
                    }
                    yield return W(1f);
                    tp = 0f;
                    // Holds the body still for up to 3 seconds until it rests on the floor.
                    while (tp < 3f && !((Character)p).IsOnGround())
                    {
                        ((Character)p).m_body.linearVelocity = Vector3.zero;
                        yield return W(0.1f);
                        tp += 0.1f;
                    }
                    Line($"    downhill: standing {((Component)p).transform.position.y - ground.y:0.0} m above the ground, on the ground {((Character)p).IsOnGround()}");
                }

                yield return Wield(p, club);
                yield return W(0.6f);
                // A value of -1 means no landing has been seen yet, and the impact time is reset
                // the same way.
                float contact = -1f;
                bool airborne = false;
                JotunHeir.LastImpactAt = -1f;
                // The run's name is copied into a local so the impact callback uses this run's
                // file name.
                string shot = name;
                // A screenshot at the moment of the leap's impact.
                JotunHeir.LeapImpacted = () => ScreenCapture.CaptureScreenshot(ntBase + "-jotun-leap-impact-" + shot + ".png");
                Vector3 start = ((Component)p).transform.position;
                ((Character)p).AddStamina(999f);
                RcLook(p, fwd);
                bool began = ((Character)p).StartAttack(null, true);
                float left = 0f;
                // Watches for up to 4 seconds of physics steps. The first grounded step after
                // leaving the ground is taken as the landing, and the loop ends 0.3 seconds after
                // both landing and impact have been seen.
                while (left < 4f)
                {
                    yield return new WaitForFixedUpdate();
                    if (!((Character)p).IsOnGround())
                        airborne = true;
                    else if (airborne && contact < 0f)
                        contact = Time.time;
                    if (contact > 0f && JotunHeir.LastImpactAt > 0f
                        && Time.time > Mathf.Max(contact,
                               JotunHeir.LastImpactAt) + 0.3f)
                        break;
                    left += Time.fixedDeltaTime;
                }

                // The callback is cleared so that later leaps take no screenshots.
                JotunHeir.LeapImpacted = null;
                Vector3 moved = ((Component)p).transform.position - start;
                moved.y = 0f;
                // The gap is impact minus landing, or 99 when either was never seen.
                float dt = JotunHeir.LastImpactAt > 0f && contact > 0f
                               ? JotunHeir.LastImpactAt - contact : 99f;
                // Passes only if the attack began and the gap is within 35 ms: landing at 12.400
                // and impact at 12.420 gives +0.020 and passes.
                Verdict(began && Mathf.Abs(dt) <= 0.035f,
                    $"Giant's Leap {name}: contact {contact:0.000}, impact {JotunHeir.LastImpactAt:0.000}, delta {dt:+0.000;-0.000} s, leap {moved.magnitude:0.0} m, rise {((Component)p).transform.position.y - start.y:+0.0;-0.0} m ({JotunHeir.LastLeap}) (expected |delta| <= 0.035 s)");
                // Waits before the run's floors are destroyed.
                yield return W(1.5f);
                foreach (GameObject b in built)
                {
                    if (b != null)
                        ZNetScene.instance.Destroy(b);
                }
            }

            Rows();
            // The item passed in is wielded again after the last run.
            yield return Wield(p, after);
            yield return W(0.4f);
        }

        /// <summary>
        /// Under Harmony's prefix convention, setting __result to zero and returning false skips
        /// the original method, so the patched method returns zero.
        /// </summary>
        private static bool AscNoCrit(ref float __result)
        {
            __result = 0f;
            return false;
        }

    }
}
