/*
 * Runs a coroutine self-check on one player and reports each result as an "ok" or "FAIL" line,
 * counting the failures. It first crafts and salvages each staff in a list and compares the craft
 * XP with the model. It then checks which items count as game and whether the game-capacity bonus
 * widens stacks and comes off again. Next it builds a smelter, a charcoal kiln and a vacuum chest
 * to check the chest's collection, sweep, feed, mode and radius, then inspects the damage patches
 * as seen by other patches. It ends with the drawer-mod key rules on a real drawer, and every
 * object it placed goes into one list that is destroyed at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// 1.15.24+1161: craft XP and salvage of the staves, the vacuum chest's
        /// pull and sweeps, the damage patches and the Item Drawers gate.
        private static IEnumerator Misc1161Step(Player p)
        {
            // Paired with ErrStop at the very end, whose result is printed as this step's error
            // count.
            ErrStart();
            // Failure counter, raised only by Check; the closing summary prints it, so zero means
            // every check passed.
            int bad = 0;
            void Check(bool ok, string what)
            {
                if (!ok) bad++;
                Line((ok ? "  ok   " : "  FAIL ") + what);
            }
            // Every object instantiated below is added here and destroyed in one pass at the end;
            // entries already gone are skipped there by the null check.
            var spawned = new List<GameObject>();

            // Mixes the mod's staves with the base game's; a prefab that does not exist is skipped
            // with a note and not counted as a failure, while a missing recipe is a failure.
            var staves = new[] { "PT_StaffSpark", "PT_StaffBloodSeal", "PT_StaffKindling", "PT_StaffCinder",
                "PT_StaffRot", "PT_StaffRime", "PT_StaffStorm", "pov_staff_link_wood", "pov_staff_link_runic",
                "StaffFireball", "StaffIceShards", "StaffShield", "StaffSkeleton" };
            // Read once for the whole loop; when there is no current progress the gained XP stays
            // 0 and balanced stays false, so no XP is required.
            var ct0 = Progress.Current?.Craft;
            foreach (string staff in staves)
            {
                // Every run starts from an empty bag: an earlier staff's materials
                // would still satisfy this staff's recipe (the build requires all
                // materials anyway), and duplicated derived ids would hide XP.
                string sid = staff;
                Clear(p);
                Rows();
                yield return W(0.1f);
                var staffPrefab = ObjectDB.instance.GetItemPrefab(sid);
                var item = staffPrefab?.GetComponent<ItemDrop>();
                if (item == null) { Line("  staff " + sid + ": no such item, skipped"); continue; }
                var recipe = ObjectDB.instance.GetRecipe(item.m_itemData);
                if (recipe == null) { Check(false, "staff " + sid + ": no recipe"); continue; }

                // Model XP for this recipe, crediting every profession it weights.
                var profs = CraftWorkRuntime.Professions(recipe)
                    .Where(x => CraftProfessionRates.Of(x) > 0).ToArray();
                double predicted = 0;
                foreach (string prof in profs)
                {
                    // Any profession other than smith, armorer and runecarver falls through to
                    // craft-woodgear.
                    string skill = prof == "smith" ? "craft-gear" : prof == "armorer" ? "craft-armor"
                        : prof == "runecarver" ? "craft-runic" : "craft-woodgear";
                    var work = new CraftWork(prof, skill, sid, 1);
                    // Tells the model how many professions share the item, e.g.
                    // "equipment-shares:1" when only runecarver remains.
                    work.Facts.Add("equipment-shares:" + profs.Length);
                    // A recipe with minimum station level 0 is modelled at level 1.
                    work.Station = Mathf.Max(1, recipe.m_minStationLevel);
                    predicted += CraftActionModel.Xp(work);
                }
                // Snapshot of the craft tree's total XP, so the gain below is a plain difference.
                double lvBefore = ct0?.TotalXp ?? 0;

                // BeforeCraft, the item grant and Crafted run in the order a real craft would, and
                // the XP difference is taken right after Crafted.
                CraftWorkHooks.BeforeCraft(null);
                var crafted = Give(p, sid);
                CraftWorkHooks.Crafted(recipe, 1, false);

                // With no progress both sides read 0 and the gain is 0.
                double gained = (ct0?.TotalXp ?? 0) - lvBefore;
                // Only an explicit true counts; a null progress reads as not balanced.
                bool balanced = ct0?.Balanced == true;

                // Station + placement, for the "no crafting station required" check.
                bool salvageAllowed = false, salvaged = false;
                string returned = "-";
                var station = recipe.m_craftingStation;
                // Salvage is tried only when the staff was granted and its recipe names a station;
                // otherwise all three salvage results keep their defaults and the staff's check
                // fails.
                if (crafted != null && station != null)
                {
                    // The station as a placed piece.
                    GameObject anvil = UnityEngine.Object.Instantiate(station.gameObject,
                        p.transform.position + Fw(p) * 2.5f, Quaternion.identity);
                    spawned.Add(anvil);
                    yield return W(0.6f);
                    var cs = anvil.GetComponentInChildren<CraftingStation>();
                    // Sets the player's current station through reflection to the placed copy, so
                    // the salvage below runs as if the player stood at it.
                    if (cs != null) Traverse.Create(p).Method("SetCraftingStation", cs).GetValue();

                    // Salvaging the staff we just made must pay the materials back
                    // (the orb workbench's own rule) and, in a balanced mode, XP.
                    // Measured before crafting anything else: held +1 upgrade
                    // levels are stamped outside the inventory and would be
                    // returned too, which is right but muddies the diff.
                    var bagBefore = SvBag(p);
                    // Drops the staff's own entry from the snapshot, so the staff disappearing
                    // during salvage is not counted as a returned material.
                    bagBefore.Remove(sid);
                    salvageAllowed = CraftSalvage.Allowed(crafted);
                    // Returns whether the salvage went through; the returned materials are read
                    // from the bag afterwards.
                    salvaged = CraftSalvage.Salvage(p, p.GetInventory(), crafted);
                    returned = SvDiff(bagBefore, SvBag(p));
                }

                // Passes only if runecarver is the one profession, the model predicts XP, XP was
                // actually gained in a balanced mode, and salvage was allowed, done and returned
                // something other than AgNone. A staff whose recipe also weights smith gives
                // profs.Length 2 and fails.
                bool ok = profs.Length == 1 && profs[0] == "runecarver" && predicted > 0
                    && (!balanced || gained > 0) && salvageAllowed && salvaged && returned != AgNone;
                // The recipe's resource names are listed with null entries skipped, so a broken
                // requirement row does not throw while the message is built.
                Check(ok, "staff " + sid +
                    " [" + string.Join(AgComma, recipe.m_resources.Where(r => r?.m_resItem != null)
                        .Select(r => r.m_resItem.name)) + "]: professions [" + string.Join(AgComma, profs) + "], " +
                    $"model XP {predicted:0.#}, craft tree XP +{gained:0.#} (balanced {balanced}), " +
                    $"salvage allowed {salvageAllowed}, salvaged {salvaged}, returned [{returned}] " +
                    "(expected runecarver only, XP > 0, salvaged with materials back)");
            }
            // Empties the bag again so the last staff's leftovers do not reach the sections after
            // the loop.
            Clear(p);

            // The game's own resources count as Game.
            foreach (string g in new[] { "RawMeat", "DeerMeat", "NeckTail", "TrophyBoar", "TrophyDeer", "DeerHide", "Feathers", "WolfPelt" })
                Check(GameItems.Is(g), "game item " + g + " counts as Game");
            // Cooked food, wood, ore and crafted armour must not count as game.
            foreach (string g in new[] { "CookedMeat", "Wood", "CopperOre", "ArmorLeatherChest" })
                Check(!GameItems.Is(g), "not game: " + g);

            // Resource rows: a source shows a row even when the bag holds none,
            // capacity mods widen each inventory at once and the game's own max
            // stack, and everything goes back to normal when they come off again.
            var resourcesBeforeCells = Plugin.ResourceCells.Value;
            Plugin.ResourceCells.Value = true;
            // Resetting before and after keeps state from earlier runs out of the baseline stack
            // sizes.
            ResourceCells.Reset();
            Rows();
            yield return W(0.7f);

            ResourceCells.Tick(p);
            var mats = new[] { "RawMeat", "TrophyBoar", "DeerHide", "Feathers" };
            // Baseline max stack per item; a missing prefab maps to 0, and the check below then
            // fails, because it needs a positive baseline.
            var plain = mats.ToDictionary(g => g, g => ObjectDB.instance.GetItemPrefab(g)
                ?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_maxStackSize ?? 0);
            // Applies a flat game-capacity bonus of 10 on its own, and the next Tick pushes it
            // into the item definitions. A baseline of, say, 50 must read as more than 50
            // afterwards.
            Rows(new Mod(Stat.GameCapacityFlat, 10, more: false));
            yield return W(0.7f);
            ResourceCells.Tick(p);
            foreach (string mt in mats)
            {
                int bigger = ObjectDB.instance.GetItemPrefab(mt)
                    ?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_maxStackSize ?? 0;
                Check(bigger > plain[mt] && plain[mt] > 0,
                    $"game capacity +10: {mt} stack {plain[mt]} -> {bigger} (expected bigger)");
            }
            // Rows with no modifiers drops the bonus, and the Tick after it brings the stack sizes
            // back before the reset.
            Rows();
            yield return W(0.7f);
            ResourceCells.Tick(p);
            ResourceCells.Reset();
            Plugin.ResourceCells.Value = resourcesBeforeCells;

            // ---- Stations ---------------------------------------------------
            var vacPrefab = VacuumChest.Prefab;
            var hammer = ObjectDB.instance.GetItemPrefab("Hammer")
                .GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            // The chest must exist and be buildable from the hammer's piece table; the message
            // also prints its station and cost for the log.
            Check(vacPrefab != null && hammer.m_pieces.Contains(vacPrefab),
                "vacuum chest prefab " + (vacPrefab != null) + ", in hammer " + (vacPrefab != null && hammer.m_pieces.Contains(vacPrefab)) +
                ", station " + vacPrefab?.GetComponent<Piece>()?.m_craftingStation?.m_name +
                ", cost " + (vacPrefab != null ? string.Join(AgComma, vacPrefab.GetComponent<Piece>().m_resources.Select(r => r.m_resItem?.name + " x" + r.m_amount)) : "-"));
            // The option named "Vacuum Chest" must resolve to the matching stat.
            Check(CraftMasteriesMaps("Vacuum Chest", Stat.VacuumChest), "option 'Vacuum Chest' maps to Stat.VacuumChest");

            // Kilns and smelters built by an earlier run of this check would eat
            // whatever we drop.
            int removed = 0;
            foreach (var z in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
                if (z != null && z.IsValid() && Vector3.Distance(z.transform.position, p.transform.position) < 25f
                    && (z.name.StartsWith("charcoal_kiln") || z.name.StartsWith("smelter")
                        || z.name.StartsWith("ymiron_drawer_") || (vacPrefab != null && z.name.StartsWith(vacPrefab.name))))
                { z.ClaimOwnership(); ZNetScene.instance.Destroy(z.gameObject); removed++; }
            // The coroutine yields only when something was actually removed.
            if (removed > 0) { Line("  removed " + removed + " leftover station(s) from earlier runs"); yield return W(0.5f); }

            if (vacPrefab != null)
            {
                var fw = Fw(p);
                // The cross product with up gives the horizontal sideways direction. The smelter
                // stands 5 ahead, the kiln 5 ahead and 4 aside, and the chest 3 ahead and 2 aside,
                // about 2.8 from each before ground snapping, well inside the radius of 8 set
                // below.
                var side = Vector3.Cross(Vector3.up, fw);
                GameObject kiln = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("smelter"),
                    OnGround(p.transform.position + fw * 5f), Quaternion.LookRotation(-fw));
                spawned.Add(kiln);
                GameObject kiln2 = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("charcoal_kiln"),
                    OnGround(p.transform.position + fw * 5f + side * 4f), Quaternion.LookRotation(-fw));
                spawned.Add(kiln2);
                GameObject chestGo = UnityEngine.Object.Instantiate(vacPrefab,
                    OnGround(p.transform.position + fw * 3f + side * 2f), Quaternion.LookRotation(-fw));
                spawned.Add(chestGo);
                yield return W(1f);

                var smelter = kiln.GetComponent<Smelter>();
                var smelter2 = kiln2.GetComponent<Smelter>();
                var chest = chestGo.GetComponent<Container>();
                // Radius 8 and category All; both are read back at once to confirm they were
                // stored.
                VacuumChest.Set(chest, 8, VacuumChest.Category.All);
                yield return W(0.2f);
                Check(VacuumChest.Radius(chest) == 8f && VacuumChest.CategoryOf(chest) == VacuumChest.Category.All,
                    "chest set: radius " + VacuumChest.Radius(chest) + ", category " + VacuumChest.CategoryOf(chest));

                // Kilns charge fuel per product, and our charcoal sweep would eat the
                // fuel pile that a short distance away. Fill the charge first so the
                // product possibly in flight at that moment is the only one it feeds
                // on below (instant mode), and the ore surplus left over keeps the
                // kiln working.
                smelter.m_secPerProduct = 1f;
                var smelterView = smelter.m_nview;
                // Six fuel and two copper ores with one second per product should yield two bars,
                // which the chest must catch before they lie on the ground.
                for (int f = 0; f < 6; f++) smelterView.InvokeRPC("RPC_AddFuel");
                smelterView.InvokeRPC("RPC_AddOre", "CopperOre", false);
                smelterView.InvokeRPC("RPC_AddOre", "CopperOre", false);
                yield return W(7);
                int copperInChest = chest.GetInventory().CountItems("$item_copper");
                // Loose copper is counted across the whole scene by drop prefab name, so any bar
                // left anywhere fails the check.
                int copperLoose = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                    .Where(d => d.m_itemData?.m_dropPrefab?.name == "Copper").Sum(d => d.m_itemData.m_stack);
                Check(copperInChest >= 2 && copperLoose == 0,
                    $"smelter -> chest: copper in chest {copperInChest}, on the ground {copperLoose} (expected 2+, 0)");

                // Sweep: a product that falls where the direct flow cannot take it.
                Vector3 outPos = smelter.m_outputPoint != null ? smelter.m_outputPoint.position : smelter.transform.position;
                int before = chest.GetInventory().CountItems("$item_copper");
                // Three bars dropped by hand at the output are not part of the smelter's direct
                // flow, so only the sweep can collect them.
                var loose = ItemDrop.DropItem(Template("Copper"), 3, outPos, Quaternion.identity);
                yield return W(0.5f);
                // Returns how many drops were swept and how many items were fed; the check expects
                // the chest to gain exactly 3 copper and the dropped stack to be gone or invalid.
                var (swept, fed) = VacuumChest.Work(chest);
                yield return W(ArenaBumpsMax);
                Check(chest.GetInventory().CountItems("$item_copper") == before + 3
                    && (loose == null || loose.m_nview == null || !loose.m_nview.IsValid()),
                    $"sweep at the output: swept {swept}, copper in chest {before} -> {chest.GetInventory().CountItems("$item_copper")} (expected +3, ground stack gone)");

                // Feed: ore into the kilns in range, and not into far ones.
                var kilns = UnityEngine.Object.FindObjectsByType<Smelter>(FindObjectsSortMode.None)
                    .Where(k => k.name.StartsWith("charcoal_kiln")).ToList();
                int queueBefore = kilns.Sum(k => k.GetQueueSize());
                // Five wood placed in the chest must all move into kiln queues: the queues grow by
                // at least 5 and no wood is left in the chest.
                chest.GetInventory().AddItem("Wood", 5, 1, 0, 0, "");
                // Feed ahead of the sweep, so the coal the kilns return as charcoal
                // is left for the fuel pass instead of landing back in the queue.
                (swept, fed) = VacuumChest.Work(chest);
                yield return W(0.5f);
                // Kilns destroyed in the meantime are skipped when the queues are summed.
                int queueAfter = kilns.Where(k => k != null).Sum(k => k.GetQueueSize());
                Check(queueAfter >= queueBefore + 5 && chest.GetInventory().CountItems("$item_wood") == 0,
                    $"feed: kiln queue {queueBefore} -> {queueAfter} over {kilns.Count} kiln(s) nearby, fed {fed} (expected +5)");

                // Mode: cycles all -> bars -> coal -> every kind -> all; one switches.
                var c1 = VacuumChest.Cycle(chest);
                yield return W(0.2f);
                var c2 = VacuumChest.Cycle(chest);
                yield return W(0.2f);
                Check(c1 == VacuumChest.Category.Bars && c2 == VacuumChest.Category.Coal
                    && VacuumChest.CategoryOf(chest) == VacuumChest.Category.Coal,
                    $"Shift + E: All -> {c1} -> {c2}, stored {VacuumChest.CategoryOf(chest)} (expected Bars, Coal)");

                // Radius steps: Shift + wheel, from and to the ends of the range.
                float up = VacuumChest.Step(chest, 1f);
                yield return W(0.1f);
                float down1 = VacuumChest.Step(chest, -1f);
                float down2 = VacuumChest.Step(chest, -1f);
                yield return W(0.1f);
                Check(up == 9 && down2 == 7 && VacuumChest.Radius(chest) == 7f,
                    $"Shift + wheel: 8 -> {up} -> {down1} -> {down2}, stored {VacuumChest.Radius(chest)} (expected 9, 8, 7)");

                // A category the chest does not store is left on the ground.
                smelterView.InvokeRPC("RPC_AddOre", "CopperOre", false);
                yield return W(4);
                int copperBackOnGround = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                    .Where(d => d.m_itemData?.m_dropPrefab?.name == "Copper").Sum(d => d.m_itemData.m_stack);
                Check(copperBackOnGround >= 1,
                    $"category Coal: copper falls to the ground {copperBackOnGround} (expected 1)");
                // Classify takes the item name and, for smelter output, the smelter that made it;
                // items not from a smelter pass null.
                Check(VacuumChest.Classify("Coal", smelter2) == VacuumChest.Category.Coal
                    && VacuumChest.Classify("Copper", smelter) == VacuumChest.Category.Bars
                    && VacuumChest.Classify("LinenThread", null) == VacuumChest.Category.Thread
                    && VacuumChest.Classify("BarleyFlour", null) == VacuumChest.Category.Food
                    && VacuumChest.Classify("Eitr", null) == VacuumChest.Category.Magic,
                    "categories: Coal, Copper, LinenThread, BarleyFlour, Eitr");

                // Aims the view from head height, 1.6 above the feet, at a point 0.6 above the
                // chest for the screenshot.
                GameCamera.instance.m_distance = 5f;
                p.SetLookDir((chestGo.transform.position + Vector3.up * 0.6f - (p.transform.position + Vector3.up * 1.6f)).normalized);
                yield return Shot("misc1161-vacuum", 1f);

                // Clean up the copper the test left in the sweep radius.
                foreach (var d in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                    if (d != null && d.m_itemData?.m_dropPrefab?.name == "Copper"
                        && Vector3.Distance(d.transform.position, chestGo.transform.position) <= VacuumChest.Radius(chest))
                        ZNetScene.instance.Destroy(d.gameObject);
            }

            // ---- Damage patches ----------------------------------------------
            var rpcDamage = AccessTools.Method(typeof(Character), "RPC_Damage");
            // Names the declaring types of this mod's transpilers on RPC_Damage; no patch info
            // gives an empty array.
            var transpilers = Harmony.GetPatchInfo(rpcDamage)?.Transpilers
                .Where(t => t.owner == "prirazo.pathofselnotix")
                .Select(t => t.PatchMethod.DeclaringType?.Name).ToArray() ?? new string[0];
            // Resistance must not be rewritten inside RPC_Damage; the next check looks for the
            // prefix on HitData.ApplyResistance.
            Check(!transpilers.Contains("ResolveResistance"),
                "RPC_Damage transpilers of ours: [" + string.Join(AgComma, transpilers) + "] (expected no ResolveResistance)");
            var resistancePatches = Harmony.GetPatchInfo(AccessTools.Method(typeof(HitData), "ApplyResistance"));
            Check(resistancePatches != null && resistancePatches.Prefixes.Any(x => x.owner == "prirazo.pathofselnotix"),
                "HitData.ApplyResistance has our penetration prefix");
            try
            {
                // Gives RPC_Damage's body after all transpilers, i.e. the instructions other
                // patches match against.
                var instructions = PatchProcessor.GetCurrentInstructions(rpcDamage);
                var block = AccessTools.Method(typeof(Character), "BlockAttack");
                var applyResistance = AccessTools.Method(typeof(HitData), "ApplyResistance");
                // The ApplyArmor overload taking a single float.
                var applyArmor = AccessTools.Method(typeof(HitData), "ApplyArmor", new[] { typeof(float) });
                int blockAt = instructions.FindIndex(ci => ci.Calls(block));
                int resistances = 0, armours = 0;
                // Counts calls after the BlockAttack call only; when BlockAttack is not found
                // blockAt is -1, the loop does not run, and the check fails.
                for (int i = blockAt + 1; blockAt >= 0 && i < instructions.Count; i++)
                {
                    if (instructions[i].Calls(applyResistance)) resistances++;
                    if (instructions[i].Calls(applyArmor)) armours++;
                }
                // After the block, exactly one resistance call and two armour calls must remain.
                Check(blockAt >= 0 && resistances == 1 && armours == 2,
                    $"RPC_Damage as other mods see it: block at {blockAt}, then resistance x{resistances}, armour x{armours} (expected 1 and 2 - EpicLootProgressionFix's pattern)");
            }
            catch (Exception e)
            {
                // A reflection or instruction failure is reported as a failed check rather than
                // stopping the coroutine.
                Check(false, "RPC_Damage instructions: " + e.Message);
            }

            // A slot stored with pt.born compares as plain, the same way for
            // Item Drawers' own add and what is already stored, and the first
            // plain item turns the slot back into a normal one.
            var a1 = new Dictionary<string, string> { ["pt.born"] = "1", ["pt.work.origin"] = "mine:5",
                ["pt.quest.dungeon-find"] = "1" };
            // a1 carries only pt.born and bookkeeping keys, so its key must be empty; a2 adds
            // pt.born to a brew kind and must key the same as a3, which holds the brew kind alone.
            var a2 = new Dictionary<string, string> { ["pt.born"] = "1", ["pt.brewKind"] = "mead" };
            var a3 = new Dictionary<string, string> { ["pt.brewKind"] = "mead" };
            var kb = ItemDrawersCompat.Key(a1);
            var kb2 = ItemDrawersCompat.Key(a2);
            var ka2 = ItemDrawersCompat.Key(a3);
            // ka2 must not be empty, or the equality with kb2 would prove nothing.
            Check(kb == "" && kb2 == ka2 && ka2 != "",
                $"drawer key without our marks: bookkeeping only '{kb}', brew kind kept {kb2 == ka2 && ka2 != ""}");
            var packaged = new ZPackage();
            // A one-entry package: the count 1, then the key and its value, the form a slot's
            // stored data is checked in here; normalised, it must read as plain.
            packaged.Write(1); packaged.Write("pt.born"); packaged.Write("1");
            Check(ItemDrawersCompat.Normalize(packaged.GetBase64()) == "", "stored drawer slot with pt.born compares as plain");
            // Wood dropped into the world must not pick up pt.born, and it is destroyed once read.
            var dropped = ItemDrop.DropItem(Template("Wood"), 5, p.transform.position + Fw(p), Quaternion.identity);
            yield return W(ArenaBumpsMax);

            // ---- Item Drawers gate -------------------------------------------
            // Other mods' resources never enter ours; ours carry no data Item
            // Drawers could not store; drawer pushes by hand are opted in or out.
            bool wooden = dropped != null && dropped.m_itemData.m_customData.ContainsKey("pt.born");
            Check(dropped != null && !wooden, "dropped wood carries no pt.born (" +
                (dropped != null ? string.Join(",", dropped.m_itemData.m_customData.Keys.ToArray()) : "-") + ")");
            if (dropped != null) ZNetScene.instance.Destroy(dropped.gameObject);

            // Looked up by name through reflection; null when the drawer mod is not loaded, and
            // the line then reports only that.
            var dType = AccessTools.TypeByName("ItemDrawers.ItemInfo");
            Line("  Item Drawers loaded: " + (dType != null)
                + (dType != null ? ", DataKey patched " + (Harmony.GetPatchInfo(AccessTools.Method(dType, "DataKey"))?.Postfixes.Any(x => x.owner == "prirazo.pathofselnotix") == true) : ""));
            var drawerType = AccessTools.TypeByName("ItemDrawers.Drawer");
            // Takes the first registered prefab that carries the mod's Drawer component, or null
            // when the mod is not loaded.
            var drawerPrefab = drawerType == null ? null : ZNetScene.instance.m_prefabs.FirstOrDefault(pr => pr.GetComponent(drawerType) != null);
            if (drawerPrefab != null)
            {
                GameObject drawer = UnityEngine.Object.Instantiate(drawerPrefab,
                    p.transform.position + Fw(p) * 2.5f, Quaternion.identity);
                spawned.Add(drawer);
                yield return W(0.5f);
                // The second drawer sits 1.5 above the first so the two do not overlap.
                GameObject drawer2 = UnityEngine.Object.Instantiate(drawerPrefab,
                    p.transform.position + Fw(p) * 2.5f + Vector3.up * 1.5f, Quaternion.identity);
                spawned.Add(drawer2);
                var slot = Traverse.Create(drawer.GetComponent(drawerType));
                var slot2 = Traverse.Create(drawer2.GetComponent(drawerType));
                // The Discard value is parsed by name because the enum type is reachable only
                // through reflection.
                var discard = Enum.Parse(AccessTools.TypeByName("ItemDrawers.Delivery"), "Discard");
                // A clone of template wood, marked with pt.born and a work origin; the drawer's
                // DataKey for it must be empty, i.e. the same as plain wood.
                var bornItem = Template("Wood").Clone();
                bornItem.m_customData["pt.born"] = "1";
                bornItem.m_customData["pt.work.origin"] = "chop:1";
                string key = Traverse.Create(dType).Method("DataKey", new[] { typeof(ItemDrop.ItemData) }, new object[] { bornItem }).GetValue<string>();
                Check(key == "", "Item Drawers DataKey of wood with our marks: '" + key + "' (expected empty)");
                // The same one-entry pt.born package as above, used as a stored slot's data.
                var pkg = new ZPackage(); pkg.Write(1); pkg.Write("pt.born"); pkg.Write("1");
                string marked = pkg.GetBase64();

                // Seeds slot 0 of the first drawer with 5 plain wood and of the second with 5
                // marked wood.
                slot.Method("RequestAdd", new[] { typeof(int), typeof(string), typeof(string), typeof(int), discard.GetType() },
                    new object[] { 0, "Wood", "", 5, discard }).GetValue();
                slot2.Method("RequestAdd", new[] { typeof(int), typeof(string), typeof(string), typeof(int), discard.GetType() },
                    new object[] { 0, "Wood", marked, 5, discard }).GetValue();
                yield return W(ArenaBumpsMax);
                int before = slot.Method("GetCount", 0).GetValue<int>();
                int beforePlain = slot2.Method("GetCount", 0).GetValue<int>();

                // Crosses over: 3 marked wood into the plain slot and 3 plain wood into the marked
                // slot; each must accept all 3 and both counts must go from 5 to 8.
                int bornAccepted = slot.Method("RequestAdd", new[] { typeof(int), typeof(string), typeof(string), typeof(int), discard.GetType() },
                    new object[] { 0, "Wood", marked, 3, discard }).GetValue<int>();
                int plainAccepted = slot2.Method("RequestAdd", new[] { typeof(int), typeof(string), typeof(string), typeof(int), discard.GetType() },
                    new object[] { 0, "Wood", "", 3, discard }).GetValue<int>();
                yield return W(ArenaBumpsMax);
                int afterBorn = slot.Method("GetCount", 0).GetValue<int>();
                int afterPlain = slot2.Method("GetCount", 0).GetValue<int>();
                Check(before == 5 && beforePlain == 5 && bornAccepted == 3 && plainAccepted == 3
                    && afterBorn == 8 && afterPlain == 8,
                    $"real drawer {drawerPrefab.name}: plain slot {before}->{afterBorn} after marked wood (accepted {bornAccepted}), " +
                    $"slot stored with pt.born {beforePlain}->{afterPlain} after plain wood (accepted {plainAccepted}); expected 5->8 both");
                yield return Shot("misc1161-drawer", ArenaBumpsMax);
            }
            else Line("  Item Drawers real drawer check skipped (mod not installed)");

            // Destroys everything placed in this step; entries already destroyed are skipped.
            foreach (var o in spawned) if (o != null) ZNetScene.instance.Destroy(o);
            Clear(p);
            Rows();
            // The failure total counts only checks made through Check; skipped staves and notes
            // are not included.
            Line("  misc1161 failures: " + bad);
            Line("  errors: " + ErrStop());
        }
    }
}
