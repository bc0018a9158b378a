/*
 * Two coroutine self-tests that yield between steps so the game can update. The first checks the
 * Rune of Ascent: its registration, name, icon, recipe and drop entry; then a seeded 600-item loop
 * that calls RuneActions.Apply directly; then rune use through the inventory GUI, first in the bag
 * and then in a spawned chest, including rejection on a full item. Results collect in a Tally,
 * whose bad count decides the OK line, between ErrStart and ErrStop. The second walks the local
 * player along a halls route step by step, pulling the lever of each gate the step crosses, until
 * the run leaves phase 1.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static IEnumerator GreatAscent1025Step(Player p)
        {
            Tally t = new Tally();
            // Paired with ErrStop at the end, whose result is printed as the error summary.
            ErrStart();
            t.bad = 0;
            Clear(p);
            Rows();
            ItemDrop.ItemData rune = GiveRaw(p, "PT_RuneOfAscent");
            // Ten runes leave enough stock for the two GUI applications, and let each stack check
            // see exactly one spent or none.
            rune.m_stack = 10;
            Runes.Kind fine = Runes.Of(rune);
            Check(fine.Name == "Great Rune of Ascent" && fine.Cat == Runes.RuneCat.Great && fine.RareResource && !fine.Rare && rune.m_dropPrefab.name == "PT_RuneOfAscent",
                "same saved prefab ID now registers as a Great Rune", ref t);
            Check(rune.GetIcon() != null && L.Id("item.PT_RuneOfAscent.name", "").Contains("Great"),
                "provided golden icon and new localized name loaded", ref t);
            Recipe recipe = ObjectDB.instance.m_recipes.Single(rc => rc != null && rc.m_item != null && rc.m_item.gameObject.name == "PT_RuneOfAscent");
            Check(recipe.m_craftingStation == RuneCarverTable.StationComponent && recipe.m_resources.Length == 2
                && recipe.m_resources.Any(q => q.m_resItem.gameObject.name == "PT_DivineAzuriteDust" && q.GetAmount(1) == 50)
                && recipe.m_resources.Any(q => q.m_resItem.gameObject.name == "PT_BlankRunestone" && q.GetAmount(1) == 1),
                "registered recipe: blank stone + 50 divine dust, no ordinary dust", ref t);
            LootCatalog.CurrencyDef def = LootCatalog.Currency.Single(c => c.Id == "PT_RuneOfAscent");
            LootCatalog.CurrencyDef great = LootCatalog.Currency.Single(c => c.Id == "PT_GreatRuneOfAwakening");
            Check(def.Weight == 10f && def.Tier == 5 && def.Weight == great.Weight && def.Tier == great.Tier && def.MinLevel == 43,
                "drop weight and tier match Great Rune of Awakening; biome gate unchanged", ref t);

            // A fixed seed makes every run roll the same affixes; the same generator also rolls
            // the bag axe later.
            System.Random rng = new System.Random(102526);
            bool stress = true;
            // Four item types times 150 gives the 600 applications named in the final check.
            foreach (string item in new string[] { "AxeFlint", "Bow", "ShieldWood", "ArmorLeatherChest" })
                for (int i = 0; i < 150; i++)
                {
                    GameObject pr = ObjectDB.instance.GetItemPrefab(item);
                    ItemDrop.ItemData d = pr.GetComponent<ItemDrop>().m_itemData.Clone();
                    d.m_dropPrefab = pr;
                    // A fresh dictionary makes Generate start from no custom data on each clone.
                    d.m_customData = new Dictionary<string, string>();
                    LootRoller.Generate(d, 60, ItemRarity.Rare, 0f, rng, "drop", out _);
                    // Trimming to three affixes, so a roll of five loses its last two, leaves room
                    // for the one new affix under the 3+3 limit.
                    GearEnvelope before = GearEnvelope.Of(d);
                    while (before.Affixes.Count > 3) before.Affixes.RemoveAt(before.Affixes.Count - 1);
                    before.Write(d);
                    // Each affix becomes a "Def:Tier:values" fingerprint so tier and roll changes
                    // are caught, not just the count.
                    IReadOnlyList<string> old = before.Affixes.Select(a => a.Def + ":" + a.Tier + ":" + string.Join(",", a.Mods.Select(m => m.Value))).ToList();
                    string makerAndTime = before.Guid;
                    // Sockets are set by hand so their survival can be checked after the rune is
                    // applied.
                    d.m_customData["pt.sockets"] = "rd";
                    // Bool &= does not short-circuit, so Apply runs on every item even after a
                    // failure; one failure still fails the whole check.
                    stress &= RuneActions.Apply("PT_RuneOfAscent", d, out _, out _);
                    GearEnvelope after = GearEnvelope.Of(d);
                    stress &= Rarity.Of(d) == ItemRarity.Rare && after.Affixes.Count == old.Count + 1 && after.Guid == makerAndTime && after.ItemLevel == 60 && d.m_customData["pt.sockets"] == "rd";
                    // Take(old.Count) requires the old affixes to stay first and in order, with
                    // the new one placed after them.
                    stress &= old.SequenceEqual(after.Affixes.Take(old.Count).Select(a => a.Def + ":" + a.Tier + ":" + string.Join(",", a.Mods.Select(m => m.Value))));
                    stress &= after.Count(LootCatalog.Place.Prefix) <= LootCatalog.MaxPrefixes && after.Count(LootCatalog.Place.Suffix) <= LootCatalog.MaxSuffixes;
                }
            Check(stress, "600 rare-item applications: exactly one new affix, old rolls and sockets preserved, within the 3+3 limit", ref t);

            ItemDrop.ItemData bag = GiveRaw(p, "AxeFlint");
            bag.m_customData.Clear();
            LootRoller.Generate(bag, 60, ItemRarity.Rare, 0f, rng, "drop", out _);
            InventoryGui gui = InventoryGui.instance;
            // Stays null in the bag pass, so the finally block destroys a chest only if one was
            // spawned.
            GameObject chest = null;
            try
            {
                // The same axe is used in both passes; in the chest pass it is moved out of the
                // player inventory first.
                foreach (bool inChest in new bool[] { false, true })
                {
                    bool native = inChest;
                    // Trimming again each pass matters, because the previous pass filled the item
                    // completely.
                    GearEnvelope trimmed = GearEnvelope.Of(bag);
                    while (trimmed.Affixes.Count > 3) trimmed.Affixes.RemoveAt(trimmed.Affixes.Count - 1);
                    trimmed.Write(bag);
                    p.GetInventory();
                    if (native)
                    {
                        gui.Hide();
                        // The chest is placed two units to the player's right.
                        chest = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), p.transform.position + Vector3.right * 2f, Quaternion.identity);
                        Container box = chest.GetComponent<Container>();
                        Inventory target = box.GetInventory();
                        p.GetInventory().RemoveItem(bag);
                        target.AddItem(bag);
                        gui.Show(box, 1);
                    }
                    else gui.Show(null, 1);
                    // Gives the opened GUI time to lay out its grids before the clicks.
                    yield return W(0.4f);
                    int stack = rune.m_stack;
                    // The rune always sits in the player grid, while the target sits in whichever
                    // grid holds the axe.
                    InventoryGrid source = native ? gui.m_containerGrid : gui.m_playerGrid;
                    // Right-clicking the rune and then selecting the target copies the player's
                    // use flow; the stack and affix count show whether the rune was spent.
                    gui.OnRightClickItem(gui.m_playerGrid, rune, rune.m_gridPos);
                    gui.OnSelectedItem(source, bag, bag.m_gridPos, InventoryGrid.Modifier.Select);
                    Check(rune.m_stack == stack - 1 && GearEnvelope.Of(bag).Affixes.Count == 4,
                        "native " + (native ? "chest" : "bag") + ": spends one existing-ID rune, adds fourth property", ref t);
                    // Applies directly, at most six times, until CanTarget refuses, so the item is
                    // full before the rejection test.
                    for (int i = 0; i < 6 && RuneActions.CanTarget("PT_RuneOfAscent", bag); i++)
                        if (!RuneActions.Apply("PT_RuneOfAscent", bag, out _, out _)) break;
                    stack = rune.m_stack;
                    // The encoded envelope is a snapshot for showing that a rejected use changes
                    // nothing.
                    string before = GearEnvelope.Of(bag).Encode();
                    gui.OnRightClickItem(gui.m_playerGrid, rune, rune.m_gridPos);
                    gui.OnSelectedItem(source, bag, bag.m_gridPos, InventoryGrid.Modifier.Select);
                    Check(rune.m_stack == stack && GearEnvelope.Of(bag).Encode() == before,
                        "full rare item in " + (native ? "chest" : "bag") + " rejects without spending rune", ref t);
                    yield return Shot("great-ascent-" + (native ? "chest" : "bag"), 0.4f);
                    // Hiding here lets the chest pass open a fresh container view.
                    gui.Hide();
                }
            }
            finally
            {
                // Runs when the iterator completes or is disposed, so the chest and test items are
                // cleaned up even if the test stops early.
                gui.Hide();
                if (chest != null) ZNetScene.instance.Destroy(chest);
                Clear(p);
                Rows();
            }

            Line("  greatascent1025: " + (t.bad == 0 ? "OK" : t.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        private static IEnumerator HCourse(PassiveTree.Encounters.Halls.HallsRun run)
        {
            var pl = run.RoomLayout;
            List<Vector3> route = new List<Vector3>();
            Player local = Player.m_localPlayer;
            if (local == null) yield break;
            // The start is the player's position in room-local coordinates, relative to RoomAt.
            route.Add(run.Local(local.transform.position) - PassiveTree.Encounters.Halls.HallsRun.RoomAt);
            // Only checkpoints less than one unit behind the start's z are kept; with start z 10,
            // 9.5 stays and 8 is dropped.
            foreach (Vector3 seg in PassiveTree.Encounters.Halls.HallsSuite.Checkpoints(pl))
                if (seg.z > route[0].z - 1f) route.Add(seg);
            route.Add(run.Finish());
            List<PassiveTree.Encounters.Halls.HallsSuite.Trap> holes = PassiveTree.Encounters.Halls.HallsSuite.Traps(pl)
                .Where(t => t.Kind == "pit" || t.Kind == "tiles").ToList();
            List<PassiveTree.Encounters.Halls.HallsSuite.Gate> gates = PassiveTree.Encounters.Halls.HallsSuite.Gates(pl);
            List<PassiveTree.Encounters.Halls.HallsSuite.Box> chambers = PassiveTree.Encounters.Halls.HallsSuite.Chambers(pl);
            var dodge = new TrapDodge { holes = holes, l = pl, chambers = chambers, run = run };
            // Ends early as soon as the run leaves phase 1.
            for (int seg = 0; seg + 1 < route.Count && run.Phase == 1; seg++)
            {
                Vector3 a = route[seg], b = route[seg + 1];
                float span = PassiveTree.Encounters.Halls.HallsRooms.Flat(a, b);
                // Roughly one stop every two units; a span of 7 gives ceil(3.5) = 4, and the
                // minimum of 1 still moves once on a zero-length segment.
                int steps = Mathf.Max(1, Mathf.CeilToInt(span / 2f));
                for (int step = 1; step <= steps && run.Phase == 1; step++)
                {
                    Vector3 station = dodge.AroundTraps(Vector3.Lerp(a, b, (float)step / steps), b - a);
                    foreach (PassiveTree.Encounters.Halls.HallsSuite.Gate g in gates)
                    {
                        if (run.GateOpen(g.N)) continue;
                        // The three tests pick gates this step crosses: the previous point is
                        // behind the gate plane along Forward, the new station is no more than 0.5
                        // behind it, and the gate is within 8 units flat. Negated comparisons also
                        // skip NaN results.
                        if (!(Vector3.Dot(Vector3.Lerp(a, b, (float)(step - 1) / steps) - g.Pos, g.Forward) < 0f)) continue;
                        if (!(Vector3.Dot(station - g.Pos, g.Forward) >= -0.5f)) continue;
                        if (!(PassiveTree.Encounters.Halls.HallsRooms.Flat(station, g.Pos) < 8f)) continue;
                        // A lever belongs to a gate when its Option equals the gate number.
                        PassiveTree.Encounters.Halls.HallsProp lever = HProps(run, PassiveTree.Encounters.Halls.PropKind.Lever).FirstOrDefault(l => l.Ref == g.N);
                        if (lever != null)
                        {
                            // Stands ArenaFlat in front of the lever on the floor, raised 0.4 so
                            // the player does not start inside the ground.
                            Move(Player.m_localPlayer, HFloor(lever.transform.position + lever.transform.forward * ArenaFlat)
                                + Vector3.up * 0.4f);
                            yield return W(0.4f);
                            lever.Interact(Player.m_localPlayer, false, false);
                        }
                        // Waits up to four seconds for the gate even when no lever was found.
                        yield return Until(() => run.GateOpen(g.N), 4f);
                        // Gate numbers are reported one-based.
                        if (!run.GateOpen(g.N)) Line(string.Format("  ! course: gate {0} did not open", g.N + 1));
                    }
                    // The room-local station is converted back to world space before the move.
                    Move(Player.m_localPlayer, HFloor(run.World(PassiveTree.Encounters.Halls.HallsRun.RoomAt, station)) + Vector3.up * 0.4f);
                    yield return W(ArenaBumpsMax);
                }
            }
        }
    }
}
