/*
 * Two self-test coroutines run against the live player. The first checks treasure maps: every kind
 * turns up across many makes, a map keeps its kind from record to item copy, and a high-level map
 * still gets placed. It also checks that Sigrid's stock at a forced reach holds one map of that
 * level, and that the cartographer rooms exist as items. The second checks rift portal tiles
 * revealed by a socketed Eye, rune-shield stagger, club weapons and that hook timing is off. Both
 * count failed Expect results in bad, wait between steps so the game applies changes before they
 * are read back, and undo what they changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using PassiveTree.Encounters;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using Random = UnityEngine.Random;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>
    /// Must be driven as a coroutine, since it yields to ToArena and to waits; it reports only
    /// after its last step.
    /// </summary>
    private static System.Collections.IEnumerator TreasureV2Step(Player p)
    {
        // Every error raised between here and the ErrStop call at the end is reported in the
        // closing line, including those from the yields in between.
        ErrStart();
        int bad = 0;

        // Maps made here each come with a kind, and every kind turns up.
        Clear(p);
        yield return ToArena(p);
        // A fixed seed makes the 300 rolls the same each run, so a kind that never appears fails
        // every time rather than by chance. The same rng is reused for the runes map below.
        var rng = new System.Random(1105);
        var made = new List<ItemDrop.ItemData>();
        for (int i = 0; i < 300; i++)
        {
            // A null make is dropped here, which the count of 300 below then catches.
            var item = TreasureMaps.Make(40, p.transform.position, rng);
            if (item != null) made.Add(item);
        }
        var kinds = made.Select(TreasureMaps.KindOf).ToList();
        // Counts maps per known kind id. A kind that never came from 300 makes has a count of zero
        // and fails the check, even if all 300 maps were made.
        var have = TreasureMapKinds.Ids.ToDictionary(k => k, k => kinds.Count(x => x == k));
        bad += Ok(made.Count == 300 && kinds.All(TreasureMapKinds.Known)
                      && have.Values.All(n => n > 0),
            "300 maps made, every one with a kind, all kinds come: "
            + string.Join(AgComma, have.Select(kv => kv.Key + " " + kv.Value)));
        yield return W(1f);

        // The record keeps the kind it was made with, and so does the copy carved from it.
        string vid = "v2test" + Random.Range(0, 99999);
        // The map is placed 30 m ahead of the player with its kind forced to runes. The random
        // suffix keeps repeated runs from reusing an earlier record's id.
        var rr = TreasureMaps.ServerMakeAt(vid, p.transform.position + p.transform.forward * 30f, rng, "runes");
        // The record is looked up again by id and carved into an item, so the kind is read back
        // through the stored record and not from the make call's return.
        var rl = rr != null ? TreasureMaps.ItemFor(TreasureMaps.Get(vid)) : null;
        var rn = rl != null ? TreasureMaps.NameOf(rl) : "";
        bad += Ok(rr != null && TreasureMaps.Get(vid)?.Kind == "runes"
                      && rl != null && TreasureMaps.KindOf(rl) == "runes"
                      && rn.Contains(TreasureMapKinds.Name("runes")),
            "the kind kept: record " + TreasureMaps.Get(vid)?.Kind + ", copy "
            + (rl != null ? TreasureMaps.KindOf(rl) : "-") + ", name «" + rn + "»");
        // RollKind only feeds a report line and is not added to bad, so a kind without its own
        // chest table passes.
        var rk = TreasureMapCache.RollKind(p, TreasureMaps.Get(vid), out string rwhy);
        Line("  the runes chest: " + (rk != null ? rk.Count + " item(s) (" + rwhy + ")"
             : "no treasure-runes table in the catalogue yet - the mixed chest stands in"));

        // A high-level map made here still finds a place.
        var above = TreasureMaps.ServerMake("v2far" + Random.Range(0, 99999), p.transform.position,
            181, Heightmap.Biome.AshLands, "unique");
        // Level 181 in the Ashlands with kind unique must reach state 1. The biome and distance
        // are printed so a placement far off still shows.
        bad += Ok(above != null && above.State == 1,
            "a level 181 map made here finds a place: state " + above?.State + " ("
            + (above != null ? above.Biome + " " + Mathf.RoundToInt(
                Vector3.Distance(above.Pos, p.transform.position)) + " m away" : "-") + ")");

        // At reach 150 Sigrid's stock holds one map of the reach's level, pointing into
        // the biome the map target gives for her place.
        int keepReach = WorldReach.Level;
        // keepReach was read before the key is forced, so the reach can be put back afterwards. A
        // value of zero or below is restored as "pov_reach 0".
        WorldKeys.Set("pov_reach 150");
        // The wait lets the key change reach WorldReach before it is read back into rchNow, which
        // must then be 150.
        yield return W(0.5f);
        int rchNow = WorldReach.Level;
        // A fresh world object with her prefab hash, 60 m to the right, gives her stock a place to
        // be rolled and read. It is destroyed once the check is done.
        var home = ZDOMan.instance.CreateNewZDO(p.transform.position + Vector3.right * 60f,
            ("PoV_Sigrid").GetStableHashCode());
        // Unlike the fixed seed above, a tick-count seed makes this roll differ between runs.
        Encounters.Sigrid.RollStock(home, home.GetPosition(), Encounters.Sigrid.VisitLevel(home.GetPosition()),
            "v2test", new System.Random(Environment.TickCount));
        // The nine-slot, one-row inventory receives the saved stock. If nothing was written it
        // stays empty, and a map count of 0 fails the check.
        var hinv = new Inventory("sig", null, 9, 1);
        string hraw = home.GetString("pt.sig.stock", "");
        if (hraw.Length > 0) hinv.Load(new ZPackage(hraw));
        var hmaps = hinv.GetAllItems().Where(TreasureMaps.IsMap).ToList();
        // The level comes from the item's custom data as a string, so it is compared with "150"
        // and not with a number.
        string hlvl = hmaps.Count > 0 && hmaps[0].m_customData.TryGetValue("pt.tmap.lvl", out var hl) ? hl : "-";
        // TargetBiome is asked about the same place and reach, so the map's biome must match what
        // the target picks there.
        var hTarget = TreasureMaps.TargetBiome(home.GetPosition(), 150);
        var hBiome = hmaps.Count > 0 ? TreasureMaps.BiomeOf(hmaps[0]) : Heightmap.Biome.None;
        // The first map's item biome, prefab and record are printed as a diagnostic only.
        if (hmaps.Count > 0)
        {
            var hcd = hmaps[0].m_customData;
            var hrec = TreasureMaps.Get(TreasureMaps.IdOf(hmaps[0]));
            Line("  her map " + TreasureMaps.IdOf(hmaps[0])
                 + ": on the item biome " + (hcd.TryGetValue("pt.tmap.biome", out var hcb) ? hcb : "-")
                 + ", prefab " + hmaps[0].m_dropPrefab?.name
                 + ", record " + (hrec != null ? hrec.Biome + " level " + hrec.Level : AgNone));
        }
        // Exactly one map is required. hmaps[0] in the kind test is reached only when the count is
        // 1, because && stops at the first false.
        bad += Ok(rchNow == 150 && hmaps.Count == 1 && hlvl == "150" && hBiome == hTarget
                      && Encounters.TreasureMapKinds.Known(Encounters.TreasureMaps.KindOf(hmaps[0])),
            $"Sigrid at reach {rchNow}: {hmaps.Count} map(s) in her stock, made at level {hlvl}, pointing into {hBiome} (expected {hTarget}), "
            + $"kind {(hmaps.Count > 0 ? Encounters.TreasureMaps.KindOf(hmaps[0]) : "-")}");
        // The object is removed and the reach restored before the room check, so a failed map
        // check still cleans up.
        ZDOMan.instance.DestroyZDO(home);
        WorldKeys.Set(keepReach > 0 ? "pov_reach " + keepReach : "pov_reach 0");

        // The cartographer rooms: one per biome, each with its item.
        var carts = Encounters.HallMaps.HallMapDefs.Rooms.Where(d =>
            d.Type == Encounters.HallMaps.RoomType.Cartographer).ToList();
        // There must be one cartographer room per entry of Biomes, and each room id must resolve
        // to an item prefab in ObjectDB. Only the first two names are printed.
        bad += Ok(carts.Count == Encounters.HallMaps.HallMapDefs.Biomes.Length
                      && carts.All(d => ObjectDB.instance.GetItemPrefab(d.Id) != null),
            $"cartographer rooms: {carts.Count} of {Encounters.HallMaps.HallMapDefs.Biomes.Length} biomes as items "
            + "(" + string.Join(AgComma, carts.Select(Encounters.HallMaps.HallMapItems.Name).Take(2)) + " ...)");

        Line("  tmapv2: " + (bad == 0 ? "OK" : bad + " problem(s)"));
        Line("  errors: " + ErrStop());
    }

    /// <summary>
    /// Tree checks 1535-1539.
    /// </summary>
    private static System.Collections.IEnumerator Tree1023Step(Player p)
    {
        ErrStart();
        int bad = 0;
        // prog is the live progress and is edited directly below. Allocation and stats are put
        // back before the step ends.
        var prog = Progress.Current;

        const string ClubId = "Club";

        // 1538: once the tree has settled (its node count unchanged for 4 s, at most a
        // minute), an Eye rolled for each rift target is socketed, and the rift's node
        // must show on the tree with its tile and take the click.
        Node eye = null;
        int nodesSeen = -1;
        float round = 0f, watch = 0f;
        // Polls every 0.5 s. round counts the seconds the node count has stayed unchanged and
        // resets on any change, while watch caps the wait at 60 s. For example, counts 900, 912,
        // 912 and so on reach round 4 after eight unchanged polls.
        while (watch < 60f && round < 4f)
        {
            yield return W(0.5f);
            int nowN = Tree.Nodes.Count;
            if (nowN != nodesSeen) { nodesSeen = nowN; round = 0f; }
            else round += 0.5f;
            watch += 0.5f;
        }

        var targets = Rifts.Targets();
        Line("  tree portals: " + string.Join(AgComma, targets));
        // Picking the lowest id among non-ascendancy Eye nodes means the same socket is used every
        // run.
        eye = Tree.Nodes.Values
            .Where(n => n.Size == NodeSize.Socket && !n.Id.StartsWith(ClassTrees.IdPrefix))
            .OrderBy(n => n.Id).FirstOrDefault();
        // With no such node, the whole portal check counts as one failure and the remaining checks
        // still run.
        if (eye == null)
        {
            bad += Ok(false, "t1538 socket with hidden nodes: none");
        }
        else
        {
            // Remembered so the socket is unallocated afterwards only if this step allocated it.
            bool wasAllocated = prog.Allocated.Contains(eye.Id);
            prog.Allocated.Add(eye.Id);
            TreeWindow.Ensure();
            foreach (var rift in targets)
            {
                Jewels.Gem portal = null;
                // Gives up to 80 Eyes, forcing each to unique and rolling its affixes. A gem is
                // kept only when its first affix points at this rift. Every bait leaves the
                // inventory, kept or not, and a failed give ends the tries.
                for (int tryN = 0; tryN < 80 && portal == null; tryN++)
                {
                    var bait = Give(p, "PT_Jewel_EyeBetweenWorlds");
                    if (bait == null) break;
                    Rarity.Set(bait, ItemRarity.Unique);
                    LootAffixes.EnsureRolled(bait, false);
                    var r = LootAffixes.Of(bait).FirstOrDefault();
                    if (r != null && r.Ref == rift)
                        portal = Jewels.Gem.Of(bait);
                    ((Humanoid)p).GetInventory().RemoveItem(bait);
                }
                // A rift that no Eye rolled for in 80 tries is counted as a failure and skipped.
                if (portal == null)
                {
                    bad += Ok(false, "t1538 " + rift + ": no Eye rolled with it");
                    continue;
                }
                Jewels.Place(p, eye.Id, portal, false);
                // The reveal state is refreshed after every place and take-out, and the node is
                // read only after a wait.
                JewelReveal.AfterSocketChange();
                yield return W(0.5f);
                var node = Tree.Nodes[rift];
                if (!TreeWindow.IsOpen) TreeWindow.Instance.Toggle();
                yield return W(1f);

                // The view is centred on the rift's node, and the 2.5 s wait lets it build before
                // the private views map is read through Traverse.
                TreeWindow.Instance.ShowAt(node.Pos, LumShare);
                yield return W(2.5f);
                var views0 = HarmonyLib.Traverse.Create(TreeWindow.Instance).Field("views").GetValue<Dictionary<string, NodeView>>();
                // If the map is null the lookup is skipped and v stays null, so every flag below
                // is false.
                NodeView v = null; views0?.TryGetValue(rift, out v);
                bool shown = v != null && v.gameObject.activeInHierarchy;
                // The tile counts as shown only with an enabled background that has a sprite and
                // an alpha above 0.5.
                bool tileShown = v != null && v.Bg != null && v.Bg.enabled && v.Bg.sprite != null && v.Bg.color.a > 0.5f;
                bool clickable = v != null && v.Bg != null && v.Bg.raycastTarget;
                // And the click lands: ours is the TOPMOST object at its screen
                // position, not merely one the event system would let through.
                bool hits = false;
                if (v != null && EventSystem.current != null)
                {
                    // The node's position is projected with the canvas camera. A null camera
                    // projects the world position directly.
                    var rt = (RectTransform)v.transform;
                    var cam = rt.GetComponentInParent<Canvas>()?.worldCamera;
                    var pd = new PointerEventData(EventSystem.current)
                        { position = RectTransformUtility.WorldToScreenPoint(cam, rt.position) };
                    var hitList = new List<RaycastResult>();
                    EventSystem.current.RaycastAll(pd, hitList);
                    // RaycastAll sorts hits front to back, so only the first one decides. A hit on
                    // a child of the node view still counts through GetComponentInParent.
                    hits = hitList.Count > 0 && hitList[0].gameObject.GetComponentInParent<NodeView>() == v;
                    if (!hits && hitList.Count > 0)
                        Line("    first under the cursor: " + hitList[0].gameObject.name
                             + " / " + hitList[0].gameObject.transform.parent?.name);
                }
                bad += Ok(!JewelReveal.Concealed(node) && Tree.Portals.Contains(rift)
                              && shown && tileShown && clickable && hits,
                    $"t1538 Eye to {rift} «{node.Title}»: visible {!JewelReveal.Concealed(node)}, portal {Tree.Portals.Contains(rift)}, tile shown {shown}, icon {tileShown}, clickable {clickable}, takes the click {hits}");
                yield return Shot("tree1023-rift-" + rift, ArenaBumpsMax);
                { var s = Jewels.TakeOut(p, eye.Id); if (s != null) ((Humanoid)p).GetInventory().RemoveItem(s); }
                // Taking the gem out and refreshing before the next rift makes each rift start
                // from an empty socket.
                JewelReveal.AfterSocketChange();
                yield return W(ArenaBumpsMax);
            }
            // The window is closed and the allocation restored once, after all rifts, and
            // AfterChange then applies the restored state.
            if (TreeWindow.IsOpen) TreeWindow.Instance.Toggle();
            if (!wasAllocated) prog.Allocated.Remove(eye.Id);
            prog.AfterChange();
        }

        // 1536: rune shield counts toward stagger: the threshold is max health plus max
        // rune shield, times the stagger factor, with the extra shield and without it.
        float hp = p.GetMaxHealth();
        // Health and factor are read before the stat is added, so the expected value uses the
        // unchanged health. For example, health 100, shield 200 and factor 0.4 expect 120.
        float fac = p.m_staggerDamageFactor;
        prog.Stats.Add(Stat.ShieldFlat, 200f);
        yield return W(ArenaBumpsMax);
        float maxTiles = EnergyShield.Max;
        float th = p.GetStaggerTreshold();
        bad += Ok(maxTiles >= 200f
                      && Mathf.Abs(th - (hp + maxTiles) * fac) < 0.5f,
            $"t1536 stagger threshold: max health {hp:0}, max rune shield {maxTiles:0}, factor {fac:0.##} -> threshold {th:0.#} (expected {(hp + maxTiles) * fac:0.#})");
        // The same 200 is taken back, and shield and threshold are read again, so a threshold
        // stuck at the old value fails.
        prog.Stats.Add(Stat.ShieldFlat, -200f);
        yield return W(ArenaBumpsMax);
        th = p.GetStaggerTreshold();
        maxTiles = EnergyShield.Max;
        bad += Ok(Mathf.Abs(th - (hp + maxTiles) * fac) < 0.5f,
            $"t1536 back without the extra shield: threshold {th:0.#} (max health {hp:0} + shield {maxTiles:0})");

        // 1535: clubs and maces read as clubs and take club rows.
        foreach (var itemName in new[] { ClubId, "MaceBronze", "MaceIron", "MaceSilver" })
        {
            var cweap = SelfTest.GiveRaw(p, itemName);
            // A missing prefab is reported and skipped without counting as a failure.
            if (cweap == null) { SelfTest.Line("  t1535 " + itemName + ": no such item, skipped"); continue; }
            var prof = WeaponAffixes.For(cweap, false);
            var sub = Subjects.Weapon(prof, false);
            // Both the profile's kind and the subject test must say clubs. The item is removed
            // whatever the result.
            bad += Ok(prof.Kind == WeaponKind.Clubs
                          && sub.Fits(Subject.Clubs),
                $"t1535 {itemName} «{Localization.instance.Localize(cweap.m_shared.m_name)}»: weapon kind {prof.Kind}, takes club rows {sub.Fits(Subject.Clubs)}");
            ((Humanoid)p).GetInventory().RemoveItem(cweap);
        }

        // 1539: hook timing is off by itself; only "pt_frames deep" turns it on.
        bad += Ok(!PerfDeep.Running,
            $"t1539 hook timing running by itself: {PerfDeep.Running} (expected False; only «pt_frames deep» starts it)");

        // A nonzero bad from any of the four checks turns the summary into a problem count.
        Line("  tree1023: " + (bad == 0 ? "OK" : bad + " problem(s)"));
        Line("  errors: " + ErrStop());
        yield break;
    }
}
