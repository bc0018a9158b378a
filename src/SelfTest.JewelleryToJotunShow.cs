/*
 * Runs two coroutine steps of the in-game self-test, each bracketed by ErrStart and ErrStop and
 * reporting through Line. JewelleryStep checks five jewellery recipes, rolls creature loot per
 * biome for the iron ring, then drops a frost ring and samples its height to see it settle. Every
 * failed Check adds to the shared bad counter, which sets the summary line. JotunShowStep moves
 * the player to open ground and applies node sets with Rows before each demo. Each demo places
 * dummies through a local helper, slams them with the matching weapon and takes screenshots.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static IEnumerator JewelleryStep(Player p)
        {
            ErrStart();
            int bad = 0;
            CraftingStation table = RuneCarverTable.StationComponent;
            // Sub is reached by reflection and returns an (int, string) pair, whose label only
            // goes into the failure message; it is not part of the pass condition.
            var subOf = AccessTools.Method(typeof(UI.CraftCategories), "Sub");
            foreach (string piece in new[] { "PT_Ring_Fire", "PT_Ring_Frost", "PT_BeltMeadows", "PT_BeltSwamp", "PT_BeltMountains" })
            {
                ItemDrop drop = ObjectDB.instance.GetItemPrefab(piece)?.GetComponent<ItemDrop>();
                // Only the first recipe whose m_item is this drop counts; a missing prefab leaves
                // drop null, so it is reported as "no recipe" as well.
                Recipe rec = drop != null ? ObjectDB.instance.m_recipes
                    .FirstOrDefault(x => x != null && x.m_item == (UnityEngine.Object)drop) : null;
                if (rec == null)
                {
                    Check(false, $"{piece}: no recipe", ref bad);
                    continue;
                }
                var section = UI.CraftCategories.SectionOf(drop.m_itemData);
                string craftSub = ((ValueTuple<int, string>)subOf.Invoke(null, new object[] { rec })).Item2;
                // A piece passes only if its station name matches the rune table, its craft
                // section is the localized Jewellery label, and quality 3 needs station level 1.
                Check(table != null && rec.m_craftingStation != null
                    && rec.m_craftingStation.m_name == table.m_name
                    && section.Item2 == L.Id("ui.craft-cat.jewellery", "Jewellery")
                    && rec.GetRequiredStationLevel(3) == 1,
                    $"{piece}: station {rec.m_craftingStation?.m_name}, section «{section.Item2}» / «{craftSub}», station level for quality 3: {rec.GetRequiredStationLevel(3)} (expected the rune table, Jewellery, 1)",
                    ref bad);
            }

            // A null pool becomes an empty list so the Exists calls below still work.
            List<GameObject> pool = LootDrops.GearCandidates(p, false) ?? new List<GameObject>();
            // The fixed seed keeps the per-biome counts the same from run to run, as long as Roll
            // draws the same sequence.
            var r = new System.Random(1020);
            var note = new List<string>();
            bool every = true;
            // Seven biomes at 4000 rolls each makes 28000 creature rolls in total.
            foreach (string biome in new[] { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "AshLands" })
            {
                int n = 0;
                for (int i = 0; i < 4000; i++)
                {
                    var ctx = new LootDrops.Context { Source = "creature", Biome = biome, Level = 30, Gate = p, Pos = p.transform.position, Quantity = 1f };
                    foreach (LootDrops.Reward item in LootDrops.Roll(ctx, r))
                        if ((UnityEngine.Object)item.Prefab != null && item.Prefab.name == "PT_Ring_Physical") n++;
                }
                note.Add($"{biome} {n}");
                // One biome with zero rings fails the whole check, even if the others drop plenty.
                if (n == 0) every = false;
            }
            // The recipe state is only printed; it does not affect pass or fail.
            bool openToYou = LootDrops.FullRecipe(p, "PT_Ring_Physical");
            // The ring must drop everywhere and must also be absent from the recipe-gated gear
            // pool.
            Check(every && !pool.Exists(g => g.name == "PT_Ring_Physical"),
                $"iron ring drops in every biome (4000 creature rolls each): {string.Join(AgComma, note.ToArray())}; its recipe open to the tester {openToYou}; in the recipe-gated gear pool {pool.Exists(g => g.name == "PT_Ring_Physical")} (expected >0 everywhere, not in the pool)",
                ref bad);
            Clear(p);
            yield return W(ArenaBumpsMax);

            // The spot is 4 m ahead and lifted by ArenaFlat, so the ring has to fall and come to
            // rest.
            Vector3 spot = p.transform.position + p.transform.forward * 4f + Vector3.up * ArenaFlat;
            GameObject prefab = ObjectDB.instance.GetItemPrefab("PT_Ring_Frost");
            // Cloning leaves the prefab's own item data untouched when m_dropPrefab is set on the
            // copy.
            ItemDrop.ItemData item2 = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item2.m_dropPrefab = prefab;
            ItemDrop drop2 = ItemDrop.DropItem(item2, 1, spot, Quaternion.identity);
            // Auto-pickup is switched off so the player, standing 4 m away, cannot collect the
            // ring before it is measured.
            if (drop2 != null) drop2.m_autoPickup = false;
            yield return W(3f);
            // Height is sampled after 3 s of settling and again 1 s later; a change under 0.01 m
            // counts as still.
            float y0 = drop2 != null ? drop2.transform.position.y : 0f;
            yield return W(1f);
            float y1 = drop2 != null ? drop2.transform.position.y : 0f;
            // If no solid height is found, ground equals y1, so the height gap is 0. Otherwise,
            // for example, y1 31.05 over ground 31.00 gives 0.05, which is below the 0.12 limit.
            float ground = drop2 == null ? y1 : (ZoneSystem.instance.GetSolidHeight(drop2.transform.position, out float groundY, 2) ? groundY : y1);
            var body = drop2 != null ? drop2.GetComponent<Rigidbody>() : null;
            // A drop without a Rigidbody passes the speed test by default.
            Check(drop2 != null && Mathf.Abs(y1 - y0) < 0.01f && y1 - ground < 0.12f
                && (body == null || body.linearVelocity.magnitude < 0.05f),
                $"ring on the ground: height above ground {y1 - ground:0.000} m, moved {Mathf.Abs(y1 - y0):0.000} m in 1 s, speed {(body != null ? body.linearVelocity.magnitude : 0f):0.000} (expected resting on the ground)",
                ref bad);
            if (GameCamera.instance != null) GameCamera.instance.m_distance = 2.5f;
            if (drop2 != null) RcLook(p, drop2.transform.position - p.transform.position);
            yield return W(0.5f);
            yield return Shot("ring-ground", ArenaBumpsMax);
            // The ring is removed after the screenshot so it does not linger into later steps.
            if (drop2 != null) ZNetScene.instance.Destroy(drop2.gameObject);

            Line("  jewellery: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }


        private static IEnumerator JotunShowStep(Player p)
        {
            ErrStart();
            var tree = ClassTrees.Of("jotun_heir");
            if (tree == null) { Line("  ! no jotun_heir class tree"); yield break; }
            // The keys are copied with ToList first, because removing entries while enumerating
            // Keys would throw. This clears every class key and the active sub-class, starting the
            // demo from no class.
            foreach (string k in p.m_customData.Keys.Where(k => k.StartsWith("pt.class.")).ToList()) p.m_customData.Remove(k);
            p.m_customData.Remove("pt.sub.active");

            Vector3 dir = RcOpen(p, 40f);
            Vector3 spot = p.transform.position + dir * 35f;
            // The player lands ArenaBumpsMax above the ground found at the spot, 35 m along the
            // open direction.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(spot, out float gy, 1000)) spot.y = gy + ArenaBumpsMax;
            p.transform.position = spot;
            // The body's position and velocity are reset too, so physics neither pulls the player
            // back nor carries old momentum.
            if (p.m_body != null) { p.m_body.position = spot; p.m_body.linearVelocity = Vector3.zero; }
            yield return W(2f);
            // The open direction is measured again from the new spot; every dummy and the wall are
            // placed along it.
            dir = RcOpen(p, 20f);
            if (GameCamera.instance != null) GameCamera.instance.m_distance = 6f;

            var dummies = new List<Character>();
            // Reads the current player position each call, so positions follow the player after
            // the leap loop moves them. A negative alongLook places the dummy to the left of dir
            // and a positive one to the right. The dummy is snapped to the ground and recorded so
            // ClearDummies can remove it.
            Character Dummy(float dist, float alongLook)
            {
                Vector3 right = Vector3.Cross(Vector3.up, dir).normalized;
                Vector3 at = p.transform.position + dir * dist + right * alongLook;
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out float h, 1000)) at.y = h;
                Character c = SpawnDummy(at);
                if (c != null) dummies.Add(c);
                return c;
            }

            var club = GiveRaw(p, "SledgeStagbreaker");
            var mace = GiveRaw(p, "MaceBronze");
            // God mode stays on for the rest of the step; nothing below turns it off.
            p.SetGodMode(true);
            Rows(Nodes(tree, "rhythm", "second"));
            p.EquipItem(club);
            yield return W(0.5f);

            Dummy(2.5f, -1f); Dummy(2.5f, 1f);
            yield return W(0.5f);
            yield return Show("Rhythm of the Giant + Second Tremor", "every second slam is charged and leaves a delayed aftershock");
            // Four slams, with a screenshot after the second, the one the Show text calls charged.
            for (int i = 0; i < 4; i++)
            {
                yield return Slam(false);
                if (i == 1) yield return Shot("show-1-rhythm", 0.4f);
                yield return W(1.3f);
            }

            ClearDummies(dummies);
            Rows(Nodes(tree, "leap", "weight"));
            p.EquipItem(mace);
            yield return W(0.5f);
            Dummy(7f, -1f); Dummy(7f, 1f);
            yield return W(0.5f);
            yield return Show("Giant's Leap + With All the Weight", "the club's alternate attack leaps forward and slams on landing");
            // After each leap the player turns back, steps 6 m back toward the start and faces
            // forward again, so the second leap starts near the first one's start.
            for (int i = 0; i < 2; i++)
            {
                yield return Slam(true);
                yield return W(ArenaBumpsMax);
                yield return Shot("show-3-leap-" + i, 0.1f);
                yield return W(2.2f);
                RcLook(p, -dir);
                yield return W(0.2f);
                p.transform.position -= dir * 6f;
                RcLook(p, dir);
                yield return W(0.6f);
            }

            ClearDummies(dummies);
            Rows(Nodes(tree, "crack"));
            p.EquipItem(club);
            yield return W(0.5f);
            // Three dummies in a line at 4, 6.5 and 9 m give the fissure something to run along.
            Dummy(4f, 0f); Dummy(6.5f, 0f); Dummy(9f, 0f);
            yield return W(0.5f);
            yield return Show("Split the Earth", "a slam leaves a fissure; the next slam runs along it");
            yield return Slam(false);
            yield return W(ArenaFlat);
            yield return Shot("show-5-fissure", 0.1f);
            yield return Slam(false);
            yield return W(0.4f);
            yield return Shot("show-5-fissure-run", 0.1f);
            yield return W(1.5f);

            ClearDummies(dummies);
            Rows(Nodes(tree, "memory"));
            yield return W(0.4f);

            // Null spawns are skipped; both dummies are ignited before the slam so the burning can
            // be moved onto the ground.
            foreach (Character m in new[] { Dummy(2.5f, -1f), Dummy(2.5f, 1f) })
                if (m != null) AilmentOps.Give(m, AilmentGauges.Kind.Ignite, 400f, p);
            yield return Show("The Earth Remembers", "burning on the enemies is moved onto the ground");
            yield return Slam(false);
            yield return W(0.8f);
            yield return Shot("show-6-memory", 0.1f);
            yield return W(2.5f);

            ClearDummies(dummies);
            // Alongside the rumble nodes, an AftershockChance of 1 limited to Slam is added, so
            // slams have an aftershock for the rumble to repeat.
            Rows(Nodes(tree, "rumble").Concat(new[] { new Mod(Stat.AftershockChance, 1f, false) { Overs = new[] { Subject.Slam } } }).ToArray());
            yield return W(0.4f);
            Dummy(2.5f, -1f); Dummy(2.5f, 1f);
            yield return W(0.5f);
            yield return Show("Deep Rumble", "aftershocks repeat at half damage");
            yield return Slam(false);
            yield return W(0.6f);
            yield return Shot("show-7-rumble", 0.1f);
            yield return W(2.5f);

            ClearDummies(dummies);
            Rows(Nodes(tree, "wall"));
            yield return W(0.4f);
            // The 1x1 wall is the fallback; if neither prefab exists, the demo runs without a
            // wall.
            GameObject wall = ZNetScene.instance.GetPrefab("stone_wall_4x2") ?? ZNetScene.instance.GetPrefab("stone_wall_1x1");
            GameObject wallObj = null;
            if (wall != null)
            {
                Vector3 ws = p.transform.position + dir * 4.2f;
                if (ZoneSystem.instance.GetSolidHeight(ws, out float wh, 1000)) ws.y = wh;
                // The wall stands 4.2 m ahead facing along dir, and the dummy at 2.6 m sits
                // between player and wall.
                wallObj = UnityEngine.Object.Instantiate(wall, ws, Quaternion.LookRotation(dir));
            }
            Dummy(2.6f, 0f);
            yield return W(0.5f);
            yield return Show("Pin to the Wall", "knockback into a wall turns into stagger");
            yield return Slam(false);
            yield return W(0.5f);
            yield return Shot("show-9-pin", 0.1f);
            yield return W(1.5f);
            ClearDummies(dummies);
            if (wallObj != null) ZNetScene.instance.Destroy(wallObj);
            Rows(Nodes(tree, "stance", "fortress"));
            yield return W(0.4f);
            Dummy(2.5f, -1f); Dummy(2.5f, 1f);
            yield return W(0.5f);
            yield return Show("Mountain Stance + Fortress of the Blow", "tougher while slamming; staggering with a slam gives fortification");
            for (int i = 0; i < 3; i++) { yield return Slam(false); yield return W(1.4f); }
            yield return Shot("show-11-fortress", 0.1f);

            ClearDummies(dummies);
            var plate = GiveRaw(p, "ArmorBronzeChest");
            p.EquipItem(plate);
            // Rows with no mods gives the "before" baseline, with only the bronze chest equipped.
            Rows(System.Array.Empty<Mod>());
            yield return W(0.4f);
            // The inventory panel is opened so the screenshots capture carry weight and armour.
            InventoryGui.instance.Show(null);
            yield return W(1f);
            yield return Show("Giant's Shoulders + Stone Skin", "before: carry weight and armour");
            yield return Shot("show-8-before", ArenaBumpsMax);
            Rows(Nodes(tree, "shoulders", "stoneskin"));
            yield return W(1f);
            p.Message(MessageHud.MessageType.Center, "Giant's Shoulders + Stone Skin\nafter: +50% carry weight, chest armour x1.5");
            yield return W(2.5f);
            yield return Shot("show-8-after", ArenaBumpsMax);
            InventoryGui.instance.Hide();
            Rows(System.Array.Empty<Mod>());
            // These figures are read after the nodes were cleared again, so they show the baseline
            // with the chest still equipped.
            Line($"  shown; weight {p.GetMaxCarryWeight():0}, body armour {p.GetBodyArmor():0.#}");
            Line("  errors: " + ErrStop());
        }

    }
}
