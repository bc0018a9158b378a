/*
 * Runs a staged in-game self-test coroutine that checks several unrelated features one after
 * another, counting failures in a shared Checks object and printing one line per check. It crafts
 * and salvages each listed staff through the craft hooks, turns resource cells on to see game item
 * stacks grow, and places a smelter, kiln and vacuum chest to test sweeping, feeding, category
 * cycling and radius stepping. It then inspects the Harmony patches on the damage routine and,
 * when the drawer mod is loaded, fills two live drawers through their own methods. Placed stations
 * and drawers go into one list that is destroyed at the end, and waits between steps let RPCs and
 * spawns settle before anything is measured.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest {

    // The smelter's queue goes to the vacuum chest, and wood goes
    // into any Item Drawers drawer without a number.
    private sealed partial class Checks {
        /// <summary>
        /// Count of failed checks; it is set to zero at the start of the run and printed in the
        /// closing summary.
        /// </summary>
        public int bad;
        /// <summary>
        /// Resolved by name at runtime and null when the drawer mod is absent; IsDrawer is only
        /// called after this was found.
        /// </summary>
        public Type drawerType;

        /// <summary>
        /// Used as a predicate over the scene's prefab list to find the first prefab carrying the
        /// drawer component; the casts make the comparison use Unity's object equality.
        /// </summary>
        public bool IsDrawer(GameObject g) {
            return (UnityEngine.Object)g.GetComponent(this.drawerType) != (UnityEngine.Object)null;
        }
    }

    private sealed partial class VacuumScope {
        /// <summary>
        /// The chest under test, kept on this scope so the IsNearbyKiln predicate can read it when
        /// kilns are gathered.
        /// </summary>
        public Container chest;
    }

    // One craft action - processing work by profession - stations, model XP, the balance
    // promise for every staff, then return to the bag.
    private static IEnumerator CraftStages(Player p) {
        Checks t = new Checks();
        // Starts error capture; ErrStop at the very end returns the count that is printed with the
        // summary.
        ErrStart();
        t.bad = 0;
        List<GameObject> made = new List<GameObject>();
        // Every entry, mod staves and carried staffs alike, is expected to come out as a
        // runecarver-only craft.
        string[] staves = new string[] {
            "PT_StaffSpark", "PT_StaffBloodSeal", "PT_StaffKindling", "PT_StaffCinder", "PT_StaffRot", "PT_StaffRime",
            "PT_StaffStorm", "pov_staff_link_wood", "pov_staff_link_runic",
            // The staffs players actually carry.
            "StaffFireball", "StaffIceShards", "StaffShield", "StaffSkeleton"
        };
        // When no progress is loaded this is null, so xpGot is 0 and balanced is false; the XP
        // part of the final check then passes through !balanced.
        var cruda = Progress.Current?.Craft;

        for (int i = 0; i < staves.Length; i++) {
            string name = staves[i];
            // Each staff starts from an empty bag and no stat rows, and the wait lets that state
            // settle.
            SelfTest.Clear(p);
            SelfTest.Rows();
            yield return SelfTest.W(0.1f);

            GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
            ItemDrop drop = prefab?.GetComponent<ItemDrop>();
            // A missing item is only reported and skipped, while a missing recipe below counts as
            // a failure.
            if (drop == null) {
                Line("  staff " + name + ": no such item, skipped");
                continue;
            }
            Recipe r = ObjectDB.instance.GetRecipe(drop.m_itemData);
            if (r == null) {
                t.Check(false, "staff " + name + ": no recipe");
                continue;
            }

            // Every profession the recipe can run in counts one craft of equipment.
            string[] professions = CraftWorkRuntime.Professions(r).Where(x => CraftProfessionRates.Of(x) > 0).ToArray();
            double modelXp = 0;
            foreach (string profession in professions) {
                // Picks the work tag for the profession: smith gives "gear", armorer "armor",
                // runecarver "runic", and any other profession falls through to "woodgear", so
                // runecarver yields "craft-runic".
                string flora = profession == "smith" ? "gear" : profession == "armorer" ? "armor" : profession == "runecarver" ? "runic" : "woodgear";
                CraftWork work = new CraftWork(profession, "craft-" + flora, name, 1);
                // Each work records how many professions share the item; with a single profession
                // this is "equipment-shares:1".
                work.Facts.Add("equipment-shares:" + professions.Length);
                // Station level is at least 1 even when the recipe's minimum is 0.
                work.Station = Mathf.Max(1, r.m_minStationLevel);
                modelXp += CraftActionModel.Xp(work);
            }

            // The real hook: crafting a staff counts by the recipe's professions.
            double xpBefore = cruda?.TotalXp ?? 0;
            // BeforeCraft and Crafted bracket the craft as the game's hooks would; XP is measured
            // as the change in TotalXp, so XP earned earlier does not matter.
            CraftWorkHooks.BeforeCraft(null);
            var made1 = SelfTest.Give(p, name);
            CraftWorkHooks.Crafted(r, 1, false);
            double xpGot = (cruda?.TotalXp ?? 0) - xpBefore;
            bool balanced = cruda?.Balanced ?? false;

            bool salvaged = false, allowed = false;
            string back = "-";
            CraftingStation station = r.m_craftingStation;
            // Salvage is only tried when the staff was given and the recipe names a station;
            // otherwise allowed and salvaged stay false, back stays "-", and the check fails.
            if (made1 != null && station != null) {
                // The station goes 2.5 units ahead and into the cleanup list; the wait lets it
                // initialise before the player is attached to it.
                GameObject st = UnityEngine.Object.Instantiate(station.gameObject, p.transform.position + SelfTest.Fw(p) * 2.5f, Quaternion.identity);
                made.Add(st);
                yield return SelfTest.W(0.6f);

                // Humanoid.GetCurrentCraftingStation needs a placed station object.
                CraftingStation placed = st.GetComponentInChildren<CraftingStation>();
                if (placed != null) {
                    // Calls the private SetCraftingStation through reflection so the player counts
                    // as standing at the placed station.
                    Traverse.Create(p).Method("SetCraftingStation", new object[] { placed }).GetValue();
                }
                Dictionary<string, int> before1 = SelfTest.SvBag(p);
                // The staff is dropped from the before snapshot so its disappearance during
                // salvage does not show in the diff, leaving only the materials that came back.
                before1.Remove(name);
                allowed = CraftSalvage.Allowed(made1);
                salvaged = CraftSalvage.Salvage(p, p.GetInventory(), made1);
                back = SelfTest.SvDiff(before1, SelfTest.SvBag(p));
            }

            // Passes only when runecarver is the sole profession, model XP is positive, real XP is
            // positive whenever the tree is balanced, salvage is allowed and done, and something
            // came back; the message lists recipe resources, skipping entries without an item.
            t.Check(professions.Length == 1 && professions[0] == "runecarver" && modelXp > 0 && (!balanced || xpGot > 0) && allowed && salvaged && back != AgNone,
                "staff " + name + " [" + string.Join(AgComma, r.m_resources.Where(x2 => (UnityEngine.Object)(object)x2?.m_resItem != null).Select(x2 => x2.m_resItem.name)) + "]: professions [" + string.Join(AgComma, professions) +
                $"], model XP {modelXp:0.#}, craft tree XP +{xpGot:0.#} (balanced {balanced}), salvage allowed {allowed}, salvaged {salvaged}, returned [{back}] " +
                "(expected runecarver only, XP > 0, salvaged with materials back)");
        }

        SelfTest.Clear(p);

        // Game items, and their stacks growing with game capacity while resource cells are on.
        foreach (string item in new string[] { "RawMeat", "DeerMeat", "NeckTail", "TrophyBoar", "TrophyDeer", "DeerHide", "Feathers", "WolfPelt" }) {
            // Membership checks against GameItems that need no world state.
            t.Check(GameItems.Is(item), "game item " + item + " counts as Game");
        }
        foreach (string item in new string[] { "CookedMeat", "Wood", "CopperOre", "ArmorLeatherChest" }) {
            t.Check(!GameItems.Is(item), "not game: " + item);
        }
        // The setting is saved here and restored once the stack checks are done.
        bool cellsWere = Plugin.ResourceCells.Value;
        Plugin.ResourceCells.Value = true;
        // Resets cell state before the baseline tick, so stacks read first reflect no game
        // capacity bonus.
        ResourceCells.Reset();
        SelfTest.Rows();
        yield return SelfTest.W(0.7f);

        ResourceCells.Tick(p);
        string[] game = new string[] { "RawMeat", "TrophyBoar", "DeerHide", "Feathers" };
        // Baseline max stack per item, read from the prefab's shared data; a missing prefab gives
        // 0, which makes its check below fail.
        Dictionary<string, int> stacks = game.ToDictionary(g => g, g => ObjectDB.instance.GetItemPrefab(g)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_maxStackSize ?? 0);
        // Adds a flat +10 game capacity row; the next tick should raise each prefab's shared max
        // stack above the baseline.
        SelfTest.Rows(new Mod(Stat.GameCapacityFlat, 10f, false));
        yield return SelfTest.W(0.7f);

        ResourceCells.Tick(p);
        foreach (string item in game) {
            int now = ObjectDB.instance.GetItemPrefab(item)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_maxStackSize ?? 0;
            t.Check(now > stacks[item] && stacks[item] > 0, $"game capacity +10: {item} stack {stacks[item]} -> {now} (expected bigger)");
        }
        // Clearing the rows and ticking once more lets stacks fall back before the reset and
        // before the setting is restored.
        SelfTest.Rows();
        yield return SelfTest.W(0.7f);

        ResourceCells.Tick(p);
        ResourceCells.Reset();
        Plugin.ResourceCells.Value = cellsWere;

        // The vacuum chest takes the smelter's output and feeds the kilns nearby.
        GameObject vacuum = VacuumChest.Prefab;
        // The vacuum chest must appear in the hammer's piece table; the message also reports its
        // station and build cost.
        PieceTable pieces = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        t.Check(vacuum != null && pieces.m_pieces.Contains(vacuum),
            "vacuum chest prefab " + (vacuum != null) + ", in hammer " + (vacuum != null && pieces.m_pieces.Contains(vacuum)) +
            ", station " + vacuum?.GetComponent<Piece>()?.m_craftingStation?.m_name +
            ", cost " + (vacuum != null ? string.Join(AgComma, vacuum.GetComponent<Piece>().m_resources.Select(req => req.m_resItem?.name + " x" + req.m_amount)) : "-"));
        t.Check(SelfTest.CraftMasteriesMaps("Vacuum Chest", Stat.VacuumChest), "option 'Vacuum Chest' maps to Stat.VacuumChest");

        // Clears stations within 25 units that are left from earlier runs, so counts and queues
        // below start fresh.
        int removed = 0;
        foreach (ZNetView view in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)) {
            if (view != null && view.IsValid() && Vector3.Distance(view.transform.position, p.transform.position) < 25f) {
                // && binds tighter than ||, so the vacuum name is only tested when the prefab
                // exists.
                if (view.name.StartsWith("charcoal_kiln") || view.name.StartsWith("smelter") || view.name.StartsWith("ymiron_drawer_") || vacuum != null && view.name.StartsWith(vacuum.name)) {
                    // Ownership is claimed first so this client may destroy the networked object.
                    view.ClaimOwnership();
                    ZNetScene.instance.Destroy(view.gameObject);
                    removed++;
                }
            }
        }
        if (removed > 0) {
            SelfTest.Line("  removed " + removed + " leftover station(s) from earlier runs");
            yield return SelfTest.W(0.5f);
        }

        // Layout: smelter 5 units ahead, kiln 5 ahead and 4 to the side, chest 3 ahead and 2 to
        // the side, all facing the player; side is the horizontal perpendicular of the facing.
        if (vacuum != null) {
            VacuumScope scope = new VacuumScope();
            Vector3 fw = SelfTest.Fw(p);
            Vector3 side = Vector3.Cross(Vector3.up, fw);
            GameObject smelterObject = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("smelter"), SelfTest.Grounded(p.transform.position + fw * 5f), Quaternion.LookRotation(-fw));
            made.Add(smelterObject);
            GameObject kilnObject = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("charcoal_kiln"), SelfTest.Grounded(p.transform.position + fw * 5f + side * 4f), Quaternion.LookRotation(-fw));
            made.Add(kilnObject);
            GameObject chestObject = UnityEngine.Object.Instantiate(vacuum, SelfTest.Grounded(p.transform.position + fw * 3f + side * 2f), Quaternion.LookRotation(-fw));
            made.Add(chestObject);
            yield return SelfTest.W(1f);

            Smelter smelter = smelterObject.GetComponent<Smelter>();
            Smelter kiln = kilnObject.GetComponent<Smelter>();
            scope.chest = chestObject.GetComponent<Container>();
            // Radius 8 and category All are the starting state that the cycling and stepping
            // checks below count from.
            VacuumChest.Set(scope.chest, 8f, VacuumChest.Category.All);
            yield return SelfTest.W(0.2f);

            t.Check(VacuumChest.Radius(scope.chest) == 8f && VacuumChest.CategoryOf(scope.chest) == VacuumChest.Category.All,
                "chest set: radius " + VacuumChest.Radius(scope.chest) + ", category " + VacuumChest.CategoryOf(scope.chest));
            // One second per product, so two ores with six fuel finish well inside the 7-second
            // wait.
            smelter.m_secPerProduct = 1f;
            ZNetView nview = smelter.m_nview;
            for (int n = 0; n < 6; n++) {
                nview.InvokeRPC("RPC_AddFuel");
            }
            nview.InvokeRPC("RPC_AddOre", "CopperOre", false);
            nview.InvokeRPC("RPC_AddOre", "CopperOre", false);
            yield return SelfTest.W(7f);

            int inChest = scope.chest.GetInventory().CountItems("$item_copper", -1, true);
            // Counts copper drops across the whole scene, so any copper lying anywhere fails the
            // expected 0.
            int onGround = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => d.m_itemData?.m_dropPrefab?.name == "Copper").Sum(d => d.m_itemData.m_stack);
            t.Check(inChest >= 2 && onGround == 0, $"smelter -> chest: copper in chest {inChest}, on the ground {onGround} (expected 2+, 0)");

            // A stack lying at the output is swept in.
            Vector3 output = smelter.m_outputPoint != null ? smelter.m_outputPoint.position : smelter.transform.position;
            // A stack of 3 is dropped at the output and Work is called directly rather than
            // waiting for the chest's own cycle; the drop counts as gone when it is null or its
            // view is invalid.
            int copperBefore = scope.chest.GetInventory().CountItems("$item_copper", -1, true);
            ItemDrop copper = ItemDrop.DropItem(SelfTest.Template("Copper"), 3, output, Quaternion.identity);
            yield return SelfTest.W(0.5f);

            var swept = VacuumChest.Work(scope.chest);
            yield return SelfTest.W(0.3f);

            int copperAfter = scope.chest.GetInventory().CountItems("$item_copper", -1, true);
            t.Check(copperAfter == copperBefore + 3 && (copper == null || copper.m_nview == null || !copper.m_nview.IsValid()),
                string.Format("sweep at the output: swept {0}, copper in chest {1} -> {2} (expected +3, ground stack gone)", swept.Item1, copperBefore, copperAfter));

            // Wood in the chest goes into the kilns nearby.
            List<Smelter> kilns = UnityEngine.Object.FindObjectsByType<Smelter>(FindObjectsSortMode.None).Where(scope.IsNearbyKiln).ToList();
            // Queue before feeding; after Work the kilns must hold at least 5 more and the chest
            // no wood at all.
            int queueBefore = kilns.Sum(k => k.GetQueueSize());
            scope.chest.GetInventory().AddItem("Wood", 5, 1, 0, 0L, "", false, false);
            swept = VacuumChest.Work(scope.chest);
            yield return SelfTest.W(0.5f);

            // Kilns are null-checked again because objects may have been destroyed during the
            // wait.
            int queueAfter = kilns.Where(k => k != null).Sum(k => k.GetQueueSize());
            t.Check(queueAfter >= queueBefore + 5 && scope.chest.GetInventory().CountItems("$item_wood", -1, true) == 0,
                string.Format("feed: kiln queue {0} -> {1} over {2} kiln(s) nearby, fed {3} (expected +5)", queueBefore, queueAfter, kilns.Count, swept.Item2));

            // From All, two cycles are expected to give Bars then Coal, and the stored category
            // must match the last one.
            var first = VacuumChest.Cycle(scope.chest);
            yield return SelfTest.W(0.2f);

            var second = VacuumChest.Cycle(scope.chest);
            yield return SelfTest.W(0.2f);

            t.Check(first == VacuumChest.Category.Bars && second == VacuumChest.Category.Coal && VacuumChest.CategoryOf(scope.chest) == VacuumChest.Category.Coal,
                $"Shift + E: All -> {first} -> {second}, stored {VacuumChest.CategoryOf(scope.chest)} (expected Bars, Coal)");
            // Steps of +1, -1, -1 from radius 8 should read 9, 8, 7, with 7 stored.
            var wider = VacuumChest.Step(scope.chest, 1f);
            yield return SelfTest.W(0.1f);

            var back1 = VacuumChest.Step(scope.chest, -1f);
            var narrower = VacuumChest.Step(scope.chest, -1f);
            yield return SelfTest.W(0.1f);

            t.Check(wider == 9f && narrower == 7f && VacuumChest.Radius(scope.chest) == 7f,
                $"Shift + wheel: 8 -> {wider} -> {back1} -> {narrower}, stored {VacuumChest.Radius(scope.chest)} (expected 9, 8, 7)");

            // With the chest on Coal, copper stays on the ground.
            nview.InvokeRPC("RPC_AddOre", "CopperOre", false);
            yield return SelfTest.W(4f);

            int fallen = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => d.m_itemData?.m_dropPrefab?.name == "Copper").Sum(d => d.m_itemData.m_stack);
            t.Check(fallen >= 1, $"category Coal: copper falls to the ground {fallen} (expected 1)");
            // Classification is checked directly: the kiln is passed for Coal, the smelter for
            // Copper, and null for the rest.
            t.Check(VacuumChest.Classify("Coal", kiln) == VacuumChest.Category.Coal && VacuumChest.Classify("Copper", smelter) == VacuumChest.Category.Bars &&
                VacuumChest.Classify("LinenThread", null) == VacuumChest.Category.Thread && VacuumChest.Classify("BarleyFlour", null) == VacuumChest.Category.Food &&
                VacuumChest.Classify("Eitr", null) == VacuumChest.Category.Magic, "categories: Coal, Copper, LinenThread, BarleyFlour, Eitr");

            // Aims from eye height 1.6 at a point 0.6 above the chest for the screenshot.
            GameCamera.instance.m_distance = 5f;
            p.SetLookDir((chestObject.transform.position + Vector3.up * 0.6f - (p.transform.position + Vector3.up * 1.6f)).normalized, 0f);
            yield return SelfTest.Shot("misc1161-vacuum", 1f);

            // Removes every copper drop in the scene so later steps and runs start without stray
            // bars.
            foreach (ItemDrop lying in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)) {
                if (lying != null && lying.m_itemData?.m_dropPrefab?.name == "Copper") {
                    ZNetScene.instance.Destroy(lying.gameObject);
                }
            }
        }

        // No transpiler of ours on the damage routine; the penetration is a prefix on
        // HitData.ApplyResistance.
        {
            // Lists the declaring type names of transpilers on RPC_Damage registered under this
            // plugin's Harmony id; ResolveResistance must not be among them.
            MethodInfo rpc = AccessTools.Method(typeof(Character), "RPC_Damage");
            Patches info = Harmony.GetPatchInfo(rpc);
            string[] transpilers = (info?.Transpilers ?? Enumerable.Empty<Patch>())
                .Where(x => x.owner == "prirazo.pathofselnotix").Select(x => x.PatchMethod.DeclaringType?.Name).ToArray() ?? new string[0];
            t.Check(!transpilers.Contains("ResolveResistance"), "RPC_Damage transpilers of ours: [" + string.Join(AgComma, transpilers) + "] (expected no ResolveResistance)");

            Patches resistance = Harmony.GetPatchInfo(AccessTools.Method(typeof(HitData), nameof(HitData.ApplyResistance)));
            // Penetration must instead be a prefix on ApplyResistance under the same id.
            t.Check(resistance != null && resistance.Prefixes.Any(x => x.owner == "prirazo.pathofselnotix"), "HitData.ApplyResistance has our penetration prefix");

            // The routine as other mods see it: a block, then one resistance and two armour
            // calls, the pattern EpicLootProgressionFix looks for.
            try {
                // GetCurrentInstructions gives the patched IL, which is what later patchers match
                // against.
                List<CodeInstruction> seen = PatchProcessor.GetCurrentInstructions(rpc);
                MethodInfo block = AccessTools.Method(typeof(Character), "BlockAttack");
                MethodInfo resist = AccessTools.Method(typeof(HitData), nameof(HitData.ApplyResistance));
                MethodInfo armor = AccessTools.Method(typeof(HitData), nameof(HitData.ApplyArmor), new[] { typeof(float) });
                // Counts calls only after the first BlockAttack call; if none is found atBlock is
                // -1, the loop never runs, and the check fails.
                int atBlock = seen.FindIndex(ci => ci.Calls(block));
                int resistances = 0, armors = 0;
                for (int i = atBlock + 1; atBlock >= 0 && i < seen.Count; i++) {
                    if (seen[i].Calls(resist)) resistances++;
                    if (seen[i].Calls(armor)) armors++;
                }
                t.Check(atBlock >= 0 && resistances == 1 && armors == 2, $"RPC_Damage as other mods see it: block at {atBlock}, then resistance x{resistances}, armour x{armors} (expected 1 and 2 - EpicLootProgressionFix's pattern)");
            } catch (Exception bad) {
                t.Check(false, "RPC_Damage instructions: " + bad.Message);
            }
        }

        // Wood into any Item Drawers drawer without a number.
        string without = ItemDrawersCompat.Key(new Dictionary<string, string> { ["pt.born"] = "1", ["pt.work.origin"] = "mine:5", ["pt.quest.dungeon-find"] = "1" });
        string kept = ItemDrawersCompat.Key(new Dictionary<string, string> { ["pt.born"] = "1", ["pt.brewKind"] = "mead" });
        string was = ItemDrawersCompat.Key(new Dictionary<string, string> { ["pt.brewKind"] = "mead" });
        t.Check(without == "" && kept == was && was != "", $"drawer key without our marks: bookkeeping only '{without}', brew kind kept {kept == was && was != ""}");

        // Writes a one-entry package of count, key, value, holding only pt.born; its base64 must
        // normalise to the plain empty form.
        ZPackage slot = new ZPackage();
        slot.Write(1);
        slot.Write("pt.born");
        slot.Write("1");
        t.Check(ItemDrawersCompat.Normalize(slot.GetBase64()) == "", "stored drawer slot with pt.born compares as plain");

        // Freshly dropped wood must carry no pt.born entry; the drop is removed afterwards.
        ItemDrop dropped = ItemDrop.DropItem(SelfTest.Template("Wood"), 5, p.transform.position + SelfTest.Fw(p), Quaternion.identity);
        yield return SelfTest.W(0.3f);

        bool born = dropped != null && dropped.m_itemData.m_customData.ContainsKey("pt.born");
        t.Check(dropped != null && !born, "dropped wood carries no pt.born (" + (dropped != null ? string.Join(",", dropped.m_itemData.m_customData.Keys) : "-") + ")");
        if (dropped != null) {
            ZNetScene.instance.Destroy(dropped.gameObject);
        }

        // Loaded, the real way: two live drawers filled through their own methods the way
        // ItemDrawer.Interact does, one with plain wood and one with a slot stored with
        // pt.born; each takes the other kind.
        Type itemInfo = AccessTools.TypeByName("ItemDrawers.ItemInfo");
        // Also reports whether ItemInfo.DataKey carries this plugin's postfix.
        SelfTest.Line("  Item Drawers loaded: " + (itemInfo != null) + (itemInfo == null ? "" : ", DataKey patched " + (Harmony.GetPatchInfo(AccessTools.Method(itemInfo, "DataKey")) is Patches p5 && p5.Postfixes.Any(x => x.owner == "prirazo.pathofselnotix"))));
        t.drawerType = AccessTools.TypeByName("ItemDrawers.Drawer");
        // The first registered scene prefab carrying the drawer component, or null when the mod is
        // absent.
        GameObject makeDrawer = t.drawerType == null ? null : ZNetScene.instance.m_prefabs.FirstOrDefault(t.IsDrawer);
        GameObject emptyDrawer = null, marked = null;
        Traverse drawer = null, pouring = null;
        object discard = null;
        string fresh = null;

        if (makeDrawer != null) {
            // Two drawers, the second 1.5 units above the first, both added to the cleanup list.
            emptyDrawer = UnityEngine.Object.Instantiate(makeDrawer, p.transform.position + SelfTest.Fw(p) * 2.5f, Quaternion.identity);
            made.Add(emptyDrawer);
            yield return SelfTest.W(0.5f);

            marked = UnityEngine.Object.Instantiate(makeDrawer, p.transform.position + SelfTest.Fw(p) * 2.5f + Vector3.up * 1.5f, Quaternion.identity);
            made.Add(marked);

            drawer = Traverse.Create(emptyDrawer.GetComponent(t.drawerType));
            pouring = Traverse.Create(marked.GetComponent(t.drawerType));
            // The Discard member of the mod's delivery enum, parsed by name, since the type is
            // only known at runtime.
            discard = Enum.Parse(AccessTools.TypeByName("ItemDrawers.Delivery"), "Discard");

            // Cloned so the marks are not written into the shared template.
            ItemDrop.ItemData clean = SelfTest.Template("Wood").Clone();
            clean.m_customData["pt.born"] = "1";
            clean.m_customData["pt.work.origin"] = "chop:1";
            string cleanKey = Traverse.Create(itemInfo).Method("DataKey", new[] { typeof(ItemDrop.ItemData) }, new object[] { clean }).GetValue<string>();
            t.Check(cleanKey == "", "Item Drawers DataKey of wood with our marks: '" + cleanKey + "' (expected empty)");

            ZPackage freshSlot = new ZPackage();
            freshSlot.Write(1);
            freshSlot.Write("pt.born");
            freshSlot.Write("1");
            fresh = freshSlot.GetBase64();

            // Fills slot 0 of each drawer with 5 wood: the first with empty data, the second with
            // the pt.born package.
            drawer.Method("RequestAdd", new[] { typeof(int), typeof(string), typeof(string), typeof(int), discard.GetType() }, new object[] { 0, "Wood", "", 5, discard }).GetValue();
            pouring.Method("RequestAdd", new[] { typeof(int), typeof(string), typeof(string), typeof(int), discard.GetType() }, new object[] { 0, "Wood", fresh, 5, discard }).GetValue();
            yield return SelfTest.W(0.3f);

            int plainBefore = drawer.Method("GetCount", new object[] { 0 }).GetValue<int>();
            int pouringBefore = pouring.Method("GetCount", new object[] { 0 }).GetValue<int>();
            // Marked wood into the plain drawer.
            int plainRejected = drawer.Method("RequestAdd", new[] { typeof(int), typeof(string), typeof(string), typeof(int), discard.GetType() }, new object[] { 0, "Wood", fresh, 3, discard }).GetValue<int>();
            // And plain wood into the drawer stored with pt.born.
            int poured = pouring.Method("RequestAdd", new[] { typeof(int), typeof(string), typeof(string), typeof(int), discard.GetType() }, new object[] { 0, "Wood", "", 3, discard }).GetValue<int>();
            // Each drawer should accept 3 of the other kind, giving 5 + 3 = 8 in both.
            yield return SelfTest.W(0.3f);

            int plainAfter = drawer.Method("GetCount", new object[] { 0 }).GetValue<int>();
            int pouringAfter = pouring.Method("GetCount", new object[] { 0 }).GetValue<int>();
            t.Check(plainBefore == 5 && pouringBefore == 5 && plainRejected == 3 && poured == 3 && plainAfter == 8 && pouringAfter == 8, $"real drawer {makeDrawer.name}: plain slot {plainBefore}->{plainAfter} after marked wood (accepted {plainRejected}), slot stored with pt.born {pouringBefore}->{pouringAfter} after plain wood (accepted {poured}); expected 5->8 both");

            yield return SelfTest.Shot("misc1161-drawer", 0.3f);
        } else {
            SelfTest.Line("  Item Drawers real drawer check skipped (mod not installed)");
        }

        // Destroys every placed station, chest and drawer from this run, skipping any already
        // gone.
        foreach (GameObject go in made) if (go != null) ZNetScene.instance.Destroy(go);
        SelfTest.Clear(p);
        SelfTest.Rows();
        // Summary lines: failures counted by the checks and errors captured since ErrStart.
        SelfTest.Line("  misc1161 failures: " + t.bad);
        SelfTest.Line("  errors: " + SelfTest.ErrStop());
    }
}
