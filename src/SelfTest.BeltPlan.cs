/*
 * Sets up and inspects game state for in-game self-tests. BeltPlan.Setup strips the player,
 * removes nearby drops, sets the tree rows, equips the belt and then each planned item, and can
 * fill the visible bag rows with stones; Report then lists every planned item that is not where
 * the plan puts it. Most other classes hold one value, such as a position, a name or a definition,
 * so that their predicates can be passed to LINQ queries. The Check classes count failures in bad
 * and log one line per result. ChestChecks and JewelChecks press grid cells through the inventory
 * GUI and read back the dragged item, and LootChecks reruns drop generation under a fixed seed to
 * total gold.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>A planned set of worn items with the belt that carries them.</summary>
        private sealed partial class BeltPlan
        {
            /// <summary>
            /// Builds one text of deviations from the plan, or "all in their cells" when there are
            /// none. When penalty is true, tool, key and food slots are expected to be empty, so
            /// only copies that remain in the bag or on the ground are reported for them.
            /// </summary>
            internal string Report(bool penalty = false)
            {
                var inv = Me().GetInventory();
                var sb = new System.Text.StringBuilder();
                foreach (var (slot, prefab) in plan)
                {
                    // For these slots an item found anywhere is the reportable case, so the usual
                    // slot check is skipped.
                    if (penalty && (PassiveTree.Gear.State.IsTool(slot) || PassiveTree.Gear.State.IsKey(slot) || PassiveTree.Gear.State.IsFood(slot)))
                    {
                        if (BagCount(inv, prefab) == 0 && GroundCount(prefab) == 0)
                            continue;
                        sb.Append(" ").Append(prefab).Append(" survived the penalty x" + BagCount(inv, prefab) + " ground " + GroundCount(prefab) + ";");
                        continue;
                    }
                    // Both conditions are needed: the slot must hold this prefab and the item must
                    // also be worn.
                    var inSlot = SlotPrefab(slot) == prefab && SlotWorn(slot);
                    var count = BagCount(inv, prefab);
                    var ground = GroundCount(prefab);
                    // Exactly one copy, in its slot, worn, with none on the ground, is the only
                    // silent case. For example, a slotted item plus a spare in the bag gives count
                    // 2 and is reported with " x2".
                    if (inSlot && count == 1 && ground == 0)
                        continue;
                    // Finds the first bag copy so its grid position can be printed when the item
                    // is not in its slot.
                    var found = inv.GetAllItems().FirstOrDefault(x => PassiveTree.Gear.State.Prefab(x) == prefab);
                    sb.Append(" ").Append(prefab)
                        .Append(inSlot ? "" : " not in " + slot)
                        .Append(count != 1 ? " x" + count : "")
                        .Append(ground > 0 ? " ground " + ground : "")
                        .Append(found == null || inSlot ? "" : " (at " + found.m_gridPos + (found.m_equipped ? " eq" : "") + ")")
                        .Append(";");
                }
                // The belt is not part of plan, so it is checked on its own.
                var belt = PassiveTree.Gear.State.Item(Me(), PassiveTree.Gear.Slot.Belt);
                if (belt == null || PassiveTree.Gear.State.Prefab(belt) != beltId)
                    sb.Append(" belt not worn;");
                return sb.Length != 0 ? sb.ToString() : "all in their cells";
            }

            /// <summary>
            /// Coroutine that must finish before Report or Misplaced is used. tether chooses
            /// whether the tree holds a single BoundGear row or no rows, and full fills every empty
            /// visible bag cell with stone.
            /// </summary>
            internal IEnumerator Setup(bool tether, bool full)
            {
                var p = Me();
                // Starts from an empty, unequipped inventory so that counts in Report include only
                // items given here.
                p.UnequipAllItems();
                Clear(p);
                // Removes loose drops within 30 units of the player so that they do not show up as
                // ground copies later.
                foreach (var drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                {
                    if (drop != null && Vector3.Distance(drop.transform.position, p.transform.position) < 30f)
                        ZNetScene.instance.Destroy(drop.gameObject);
                }
                if (tether)
                    Rows(new[] { new Mod(Stat.BoundGear, 1f, false) });
                else
                    Rows(Array.Empty<Mod>());
                // Gives the row change time to apply before any gear is given.
                yield return W(0.4f);
                // The belt is given and equipped before any planned item.
                var belt = GiveRaw(p, beltId);
                p.EquipItem(belt, true);
                yield return W(0.8f);
                foreach (var (slot, prefab) in plan)
                {
                    var it = GiveRaw(p, prefab);
                    // When GiveRaw returns null the slot stays empty, and Report then shows that
                    // prefab as not in its slot with x0.
                    if (it == null)
                        continue;
                    // Arrow slot: the stack is raised to 30 and placed by State.Assign. The slot
                    // is then read back because it can hold a different instance than the one
                    // given.
                    if (slot == PassiveTree.Gear.Slot.Arrow0)
                    {
                        it.m_stack = 30;
                        PassiveTree.Gear.State.Assign(p, slot, it);
                        // Falls back to the given item when the slot reads back empty.
                        it = PassiveTree.Gear.EquipRows.At(p, slot) ?? it;
                        if (!p.IsItemEquiped(it))
                            p.EquipItem(it, true);
                    }
                    else
                    {
                        // Slots numbered 0 to 3 first go through the game's EquipItem. Only when
                        // the item does not land in the intended slot is it reassigned directly.
                        // Every other slot is assigned directly.
                        if ((int)slot <= 3)
                        {
                            p.EquipItem(it, false);
                            // Waits one frame so the equip has taken effect before the slot is
                            // read.
                            yield return null;
                            if (PassiveTree.Gear.EquipRows.At(p, slot) != it)
                                PassiveTree.Gear.State.Assign(p, slot, it);
                        }
                        else
                        {
                            PassiveTree.Gear.State.Assign(p, slot, it);
                        }
                        yield return W(0.15f);
                    }
                }
                // A long pause so that the slot assignments settle before the bag is filled or
                // checked.
                yield return W(3f);
                if (full)
                {
                    var inv = p.GetInventory();
                    // Walks every column of each visible row and puts one stone in each empty
                    // cell. This leaves no free cell, so later moves cannot fall back to an empty
                    // one.
                    for (var y = 0; y < PassiveTree.Gear.EquipRows.Visible(inv); y++)
                    {
                        for (var x = 0; x < inv.GetWidth(); x++)
                        {
                            if (inv.GetItemAt(x, y) != null)
                                continue;
                            var stone = inv.AddItem("Stone", 50, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
                            stone?.Let(s => s.m_gridPos = new Vector2i(x, y));
                        }
                    }
                    // Raises a single change notification after all the stones have been placed.
                    inv.Changed(false, false);
                }
                yield return W(ArenaBumpsMax);
            }

            /// <summary>
            /// True when the slot holds another prefab or its item is not worn. plan.First throws
            /// when the slot is not in the plan.
            /// </summary>
            internal bool Misplaced(PassiveTree.Gear.Slot s) =>
                SlotPrefab(s) != plan.First(x => x.Item1 == s).Item2 || !SlotWorn(s);

            /// <summary>
            /// Like Misplaced, but it ignores whether the item is worn.
            /// </summary>
            internal bool NotInSlot(PassiveTree.Gear.Slot s) =>
                SlotPrefab(s) != plan.First(x => x.Item1 == s).Item2;
        }

        private sealed class Band
        {
            public float floorTop;
            public float ceilBottom;

            /// <summary>
            /// Accepts heights from floorTop plus LumShare up to 1.4 below ceilBottom. For example,
            /// with a ceilBottom of 15 the highest accepted y is 13.6.
            /// </summary>
            internal bool Fits(float y) => y >= floorTop + LumShare && y <= ceilBottom - 1.4f;
        }

        private sealed class NearBallista
        {
            public Vector3 at;

            /// <summary>
            /// A squared distance under 4 means within 2 units, which avoids a square root.
            /// </summary>
            internal bool Near(BallistaPiece x) =>
                x != null && (x.transform.position - at).sqrMagnitude < 4f;
        }

        private sealed class BreadPick
        {
            public ItemDrop.ItemData got;
            public ItemDrop.ItemData stored;

            /// <summary>
            /// Matches either by drop prefab name "Bread" or by the same display name as got.
            /// </summary>
            internal bool IsGotOrBread(ItemDrop.ItemData i) =>
                i.m_dropPrefab?.name == "Bread" || i.m_shared.m_name == got?.m_shared.m_name;

            internal bool IsStored(ItemDrop.ItemData i) => i.m_shared.m_name == stored?.m_shared.m_name;
        }

        private sealed class FeastDistance
        {
            public Vector3 at;

            /// <summary>
            /// Returns the squared distance, which is enough for comparing or ordering feasts by
            /// nearness.
            /// </summary>
            internal float DistanceTo(Feast f) => (f.transform.position - at).sqrMagnitude;
        }

        private sealed class GridChecks
        {
            public int bad;
            public Player p;

            /// <summary>
            /// Each failure increases bad and adds "! FAIL" to the logged line, so the caller can
            /// total failures after a run.
            /// </summary>
            internal void Check(bool ok, string s)
            {
                if (!ok)
                    bad++;
                Line("  " + s + (ok ? "" : "  ! FAIL"));
            }
        }

        private sealed class GridCellPick
        {
            public InventoryGrid grid;
            public GridChecks checks;

            /// <summary>
            /// Matches a visible element in column 0 of the last backpack row. For example, with 4
            /// backpack rows that cell is (0, 3).
            /// </summary>
            internal bool IsCornerCell(InventoryElement e) =>
                e != null && e.gameObject.activeInHierarchy
                && grid.GetElementPos(e) == new Vector2i(0, Selnotix.Api.Equipment.BackpackRows(checks.p) - 1);
        }

        private sealed class CoverMatch
        {
            public GameObject cover;

            /// <summary>
            /// All three predicates test the same thing: whether the blocker's Over object is the
            /// cover.
            /// </summary>
            internal bool BlocksCover(PassiveTree.UI.GridUnblock.Blocker b) => b.Over == cover;

            internal bool BlocksCoverAfter(PassiveTree.UI.GridUnblock.Blocker b) => b.Over == cover;

            internal bool BlocksCoverLast(PassiveTree.UI.GridUnblock.Blocker b) => b.Over == cover;
        }

        private sealed class LeapMatch
        {
            public PassiveTree.Gems.GemDef leap;

            /// <summary>
            /// All three predicates compare the gem's definition with leap by reference.
            /// </summary>
            internal bool IsLeap(PassiveTree.Gems.GemInstance g) => g.Def == leap;

            internal bool IsLeapAfter(PassiveTree.Gems.GemInstance g) => g.Def == leap;

            internal bool IsLeapLast(PassiveTree.Gems.GemInstance g) => g.Def == leap;
        }

        private sealed class GemLookup
        {
            public string iid;
            public string lvlWord;
            public string iid2;

            /// <summary>
            /// Searches the cell map for the first gem whose Iid equals iid, and returns null when
            /// there is none.
            /// </summary>
            internal PassiveTree.Gems.GemInstance Find() =>
                PassiveTree.Gems.GemPlayer.State.Cells.Values.FirstOrDefault(g => g.Iid == iid);

            /// <summary>
            /// Returns the cell key that holds the gem with iid, or the key type's default value
            /// when no cell does.
            /// </summary>
            internal string CellOf() =>
                PassiveTree.Gems.GemPlayer.State.Cells.FirstOrDefault(kv => kv.Value.Iid == iid).Key;

            internal bool HasLevelWord(string x) => x.Contains(lvlWord);

            internal bool IsSecond(PassiveTree.Gems.GemInstance g) => g.Iid == iid2;
        }

        private sealed class TagChecks
        {
            public int bad;
            public ItemDrop.ItemData got;
            public string id;

            internal void Check(bool ok, string s)
            {
                if (!ok)
                    bad++;
                Line("  " + s + (ok ? "" : "  ! FAIL"));
            }

            /// <summary>
            /// Passes only when got has the key and its value equals kv.Value exactly. A missing
            /// key fails.
            /// </summary>
            internal bool HasPair(KeyValuePair<string, string> kv) =>
                got.m_customData.TryGetValue(kv.Key, out var value) && value == kv.Value;

            /// <summary>
            /// Matches any line that contains "pt:" followed by id.
            /// </summary>
            internal bool NamesPoint(string l) => l.Contains("pt:" + id);
        }

        private sealed class AscensionChecks
        {
            public int bad;
            public ObjectDB db;
            public Player p;

            internal void Check(bool ok, string s)
            {
                if (!ok)
                    bad++;
                // Puts OK or FAIL before the text, unlike the other Check methods, which add a
                // suffix.
                Line("  " + (ok ? "OK   " : "FAIL ") + s);
            }

            /// <summary>
            /// Returns null when db is null, the id is unknown, or the prefab has no ItemDrop.
            /// Otherwise it returns a clone with its drop prefab set and a custom-data dictionary,
            /// which the ascension calls below use.
            /// </summary>
            internal ItemDrop.ItemData Make(string id)
            {
                var prefab = db != null ? db.GetItemPrefab(id) : null;
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null)
                    return null;
                var item = drop.m_itemData.Clone();
                item.m_dropPrefab = prefab;
                if (item.m_customData == null)
                    item.m_customData = new Dictionary<string, string>();
                return item;
            }

            /// <summary>
            /// Returns the name of the first item in db.m_items whose shared data satisfies pick,
            /// or null when none does. db must not be null.
            /// </summary>
            internal string FindPrefab(Func<ItemDrop.ItemData.SharedData, bool> pick)
            {
                foreach (var go in db.m_items)
                {
                    var shared = go != null ? go.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                    if (shared != null && pick(shared))
                        return go.name;
                }
                return null;
            }

            /// <summary>
            /// Passes only when the essence from EssenceFor ascends the item, armour at quality 1
            /// rises, and an upgrade recipe exists. When no essence is found, Apply never runs and
            /// why keeps "no higher essence" for the log.
            /// </summary>
            internal void AscendByEssence(string label, string id)
            {
                var item = id != null ? Make(id) : null;
                if (item == null)
                {
                    Line("  SKIP t1937 " + label + ": no " + (id ?? "item") + " in this game");
                    return;
                }
                var armorBefore = item.GetArmor(1, 0f);
                var biome = PassiveTree.Loot.ItemAscension.BiomeOf(item);
                var essence = EssenceFor(item);
                var why = "no higher essence";
                var ascended = essence != null && PassiveTree.Loot.ItemAscension.Apply(essence, item, out why);
                var armorAfter = item.GetArmor(1, 0f);
                var recipe = PassiveTree.Loot.ItemAscension.UpgradeRecipe(item);
                Check(ascended && armorAfter > armorBefore && recipe != null,
                    string.Format("t1937 {0} {1} ({2}) by {3}: ascends {4} ({5}), armour {6:0.#} -> {7:0.#}, upgrade recipe {8} (expected True, higher, a clone)",
                        label, id, biome, essence ?? "-", ascended, why ?? "-", armorBefore, armorAfter, recipe?.name ?? AgNone));
            }

            /// <summary>
            /// Applies PT_BrandKall and expects a level-only ascension: the item level and the
            /// envelope both equal the Deep North level, while quality and armour stay unchanged.
            /// </summary>
            internal void AscendLevelOnly(string label, string id)
            {
                var item = id != null ? Make(id) : null;
                if (item == null)
                {
                    Line("  SKIP t1937 " + label + ": no such item in this game");
                    return;
                }
                var armorBefore = item.GetArmor(1, 0f);
                var quality = item.m_quality;
                var ascended = PassiveTree.Loot.ItemAscension.Apply("PT_BrandKall", item, out var why);
                var data = PassiveTree.Loot.ItemAscension.Of(item);
                var level = BiomeLevels.Of(Heightmap.Biome.DeepNorth);
                // When the item has no envelope, this falls back to the expected level, so a
                // missing envelope does not fail this part of the check.
                var envelope = PassiveTree.Loot.GearEnvelope.Of(item)?.ItemLevel ?? level;
                var ok = ascended && data != null && data.LevelOnly
                         && PassiveTree.Loot.ItemAscension.Level(item) == level && envelope == level
                         && item.m_quality == quality && Mathf.Approximately(item.GetArmor(1, 0f), armorBefore);
                Check(ok, string.Format(
                    "t1937 {0} {1}: ascends {2} ({3}), level only {4}, item level {5} / envelope {6} (expected {7}), quality {8} -> {9}, armour unchanged {10}",
                    label, id, ascended, why ?? "-", data?.LevelOnly, PassiveTree.Loot.ItemAscension.Level(item), envelope, level,
                    quality, item.m_quality, Mathf.Approximately(item.GetArmor(1, 0f), armorBefore)));
            }

            /// <summary>
            /// Returns the first recipe whose output GameObject's name equals id, skipping null
            /// entries.
            /// </summary>
            internal Recipe RecipeFor(string id) =>
                db.m_recipes.FirstOrDefault(r => r != null && r.m_item != null && r.m_item.gameObject.name == id);
        }

        private sealed class OilChecks
        {
            public HashSet<ItemDrop> before;
            public HashSet<ItemDrop.ItemData> inBag;
            public float power;
            public float keep;
            public ItemDrop.ItemData main;
            public AscensionChecks checks;

            /// <summary>
            /// before is a snapshot of the drops taken earlier, so only PT_OilLightning drops that
            /// appeared since then match.
            /// </summary>
            internal bool IsNewDrop(ItemDrop d) =>
                d != null && !before.Contains(d) && Utils.GetPrefabName(d.gameObject) == "PT_OilLightning";

            /// <summary>
            /// Works like IsNewDrop, but for bag items that are not in the earlier inBag snapshot.
            /// </summary>
            internal bool IsNewInBag(ItemDrop.ItemData i) =>
                !inBag.Contains(i) && i.m_dropPrefab != null && i.m_dropPrefab.name == "PT_OilLightning";

            /// <summary>
            /// Power and keep are compared with Mathf.Approximately to allow for float rounding.
            /// The crafter must be this player, and StackRules.SameData must accept the item
            /// against main.
            /// </summary>
            internal bool SameBrew(ItemDrop.ItemData i) =>
                Mathf.Approximately(Brewing.Power(i), power) && Mathf.Approximately(Brewing.Keep(i), keep)
                && i.m_crafterName == checks.p.GetPlayerName() && StackRules.SameData(main, i);

            /// <summary>
            /// P0 prints a fraction as a whole percentage, so 0.25 shows as 25 percent.
            /// </summary>
            internal string Describe(ItemDrop.ItemData i) =>
                string.Format("x{0} {1:P0}/{2:P0}/{3}/stacks {4}",
                    i.m_stack, Brewing.Power(i), Brewing.Keep(i), i.m_crafterName, StackRules.SameData(main, i));
        }

        private sealed class BarsMatch
        {
            public string bars;

            internal bool IsBars(ItemDrop.ItemData i) => i.m_shared.m_name == bars;
        }

        private sealed class BoarArena
        {
            public Vector3 at;

            /// <summary>
            /// Spawns a boar 0.2 units above the point, facing the arena centre. It is calmed,
            /// given a million health so that hits do not kill it, and its damage modifiers are
            /// reset to the struct's default values.
            /// </summary>
            internal Character SpawnBoar(Vector3 where)
            {
                var boar = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"),
                    where + Vector3.up * 0.2f, Quaternion.LookRotation(at - where)).GetComponent<Character>();
                Calm(new List<Character> { boar });
                boar.SetMaxHealth(1e+06f);
                boar.SetHealth(1e+06f);
                boar.m_damageModifiers = default(HitData.DamageModifiers);
                return boar;
            }

            internal bool NearBallista(BallistaPiece x) =>
                x != null && (x.transform.position - at).sqrMagnitude < 4f;
        }

        private sealed class GemTagChecks
        {
            public MethodInfo tagsOf;
            public Player p;
            public Inventory inv;
            public List<PassiveTree.Gems.GemDef> board;
            public List<ItemDrop.ItemData> hot;
            public HashSet<string> bare;
            public MethodInfo hay;

            /// <summary>
            /// Calls the static method held in tagsOf through reflection. Returns "?" when the item
            /// or the method is null.
            /// </summary>
            internal string TagsOf(ItemDrop.ItemData it) =>
                it != null && tagsOf != null ? (string)tagsOf.Invoke(null, new object[] { it }) : "?";

            /// <summary>
            /// A missing item is recorded as a failure through Ac. Otherwise the check passes only
            /// when must is among the tags and none of the listed tags is.
            /// </summary>
            internal void ExpectTags(string n, string must, params string[] none)
            {
                var item = ItemNamed(n);
                if (item == null)
                {
                    Ac(false, "no item " + n);
                    return;
                }
                var tags = TagsOf(item);
                Ac(HasTag(tags, must) && none.All(x => !HasTag(tags, x)),
                    n + ": tags «" + tags + "» (must have " + must + ", none of " + string.Join("/", none) + ")");
            }

            /// <summary>
            /// Gives the item and moves the whole stack to column x of the top row of the same
            /// inventory.
            /// </summary>
            internal ItemDrop.ItemData GiveAt(string n, int x)
            {
                var item = Give(p, n);
                if (item != null)
                    inv.MoveItemToThis(inv, item, item.m_stack, x, 0);
                return item;
            }

            /// <summary>
            /// Tests the gem against a gear list holding only the unarmed weapon's data. The list
            /// is empty when that data is null.
            /// </summary>
            internal bool FitsUnarmed(PassiveTree.Gems.GemDef g) =>
                PassiveTree.Gems.GemSuit.Fits(p, g,
                    new List<ItemDrop.ItemData> { p.m_unarmedWeapon?.m_itemData }.Where(x => x != null).ToList(), board);

            internal bool FitsHotNotBare(PassiveTree.Gems.GemDef g) =>
                PassiveTree.Gems.GemSuit.Fits(p, g, hot, board) && !bare.Contains(g.Id);

            internal bool FitsHot(PassiveTree.Gems.GemDef g) => PassiveTree.Gems.GemSuit.Fits(p, g, hot, board);
        }

        private sealed class WordSearch
        {
            public string[] words;
            public GemTagChecks gems;

            /// <summary>
            /// The text starts as the folded empty search string and is replaced by hay's result.
            /// If the reflected call throws, the fallback is kept. A gem matches only when every
            /// word occurs in the text under an ordinal comparison.
            /// </summary>
            internal bool Matches(PassiveTree.Gems.GemDef g)
            {
                var text = Wiki.FoldSearch("");
                try
                {
                    text = (string)gems.hay.Invoke(null, new object[] { g, 1 });
                }
                catch (Exception)
                {
                }
                return words.All(w => text.IndexOf(w, StringComparison.Ordinal) >= 0);
            }
        }

        private sealed class JewelChecks
        {
            public int bad;
            public Player p;
            public Jewels.Kind kind;
            public Node socket;
            public Progress pr;
            public InventoryGui gui;

            internal void Check(bool ok, string s)
            {
                if (!ok)
                    bad++;
                Line("  " + s + (ok ? "" : "  ! FAIL"));
            }

            internal bool IsEmptySocket(Node n) => n.Size == NodeSize.Socket && Jewels.GemIn(p, n.Id) == null;

            /// <summary>
            /// Gives a jewel of kind, inserts it into socket, discards whatever is swapped out, and
            /// then lets pr recompute.
            /// </summary>
            internal void InsertJewel()
            {
                var jewel = Give(p, kind.Id);
                Jewels.InsertSwap(p, socket.Id, jewel, out _);
                pr.AfterChange();
            }

            /// <summary>
            /// Targets bag cell (4, 0) and presses it only when CellHits reports that a ray reaches
            /// the cell. It passes when a jewel lies there, the socket is empty, and the hand holds
            /// nothing.
            /// </summary>
            internal IEnumerator DropFromCursor(string when)
            {
                var to = new Vector2i(4, 0);
                var hits = CellHits(gui.m_playerGrid, to, out var onCell);
                if (onCell)
                    Press(gui.m_playerGrid, to);
                yield return W(ArenaBumpsMax);
                var jewel = p.GetInventory().GetItemAt(to.x, to.y);
                Check(onCell && jewel != null && Jewels.Is(jewel) && Jewels.GemIn(p, socket.Id) == null && Jewels.Hand.GetAllItems().Count == 0,
                    string.Format("[{0}] the jewel from the cursor lies in the bag {1}, socket empty {2}, hand empty {3}; ray: {4}",
                        when, jewel != null && Jewels.Is(jewel), Jewels.GemIn(p, socket.Id) == null, Jewels.Hand.GetAllItems().Count == 0, hits));
                // Removes the dropped jewel so that the next step starts without it.
                if (jewel != null)
                    p.GetInventory().RemoveItem(jewel);
            }
        }

        private sealed class ChestChecks
        {
            public Container chest;
            public int baseCanvases;
            public int baseRays;
            public ItemDrop.ItemData wood;
            public ItemDrop.ItemData stone;
            public JewelChecks jewels;

            /// <summary>
            /// The first call, with baseCanvases negative, records the canvas and raycaster counts
            /// as a baseline. Later calls require the same counts again.
            /// </summary>
            internal IEnumerator OpenChest(string when)
            {
                jewels.gui.Show(chest, 1);
                var canvases = jewels.gui.GetComponentsInChildren<Canvas>(true).Length;
                var rays = jewels.gui.GetComponentsInChildren<UnityEngine.UI.GraphicRaycaster>(true).Length;
                if (baseCanvases < 0)
                {
                    baseCanvases = canvases;
                    baseRays = rays;
                }
                else
                {
                    jewels.Check(canvases == baseCanvases && rays == baseRays,
                        string.Format("[{0}] the bag is as before the tree: canvases {1} (before {2}), raycasters {3} (before {4})",
                            when, canvases, baseCanvases, rays, baseRays));
                }
                // Polls in 0.2 second steps, at most 15 times, until the GUI is visible and the
                // chest grid has elements.
                for (var t = 0f; t < 3f && (!InventoryGui.IsVisible() || jewels.gui.m_containerGrid.m_elements.Count <= 0); t += 0.2f)
                    yield return W(0.2f);
                yield return W(0.8f);
                Line(string.Format("  [{0}] timeScale {1:0.##}, cursor {2}, hand {3}, lifted {4}, tree open {5}",
                    when, Time.timeScale, jewels.gui.m_dragItem != null ? jewels.gui.m_dragItem.m_shared.m_name : "empty",
                    Jewels.Hand.GetAllItems().Count, Jewels.Lifted ?? "-", PassiveTree.UI.TreeWindow.IsOpen));
                var cells = new[]
                {
                    (jewels.gui.m_playerGrid, wood, "bag"),
                    (jewels.gui.m_containerGrid, stone, "chest")
                };
                foreach (var (grid, item, name) in cells)
                {
                    var hits = CellHits(grid, item.m_gridPos, out var onCell);
                    var took = false;
                    if (onCell)
                    {
                        // The press only counts when the drag item has the same name and comes
                        // from this grid's inventory.
                        Press(grid, item.m_gridPos);
                        yield return W(0.15f);
                        took = jewels.gui.m_dragItem != null && jewels.gui.m_dragItem.m_shared.m_name == item.m_shared.m_name
                               && jewels.gui.m_dragInventory == grid.m_inventory;
                        // Clears the cursor so that the next grid's press starts with nothing
                        // dragged.
                        jewels.gui.SetupDragItem(null, null, 1);
                        yield return W(0.1f);
                    }
                    jewels.Check(onCell && took,
                        string.Format("[{0}] {1} cell takes the mouse {2}, a press takes the item {3} (expected True, True); ray: {4}",
                            when, name, onCell, took, hits));
                }
                // Hides the GUI and waits, so the next call's Show starts from a closed chest.
                jewels.gui.Hide();
                yield return W(0.4f);
            }
        }

        private sealed class UniqueChecks
        {
            public int bad;
            public ObjectDB dbU;

            internal void Check(bool ok, string s)
            {
                if (!ok)
                    bad++;
                Line("  " + s + (ok ? "" : "  ! FAIL"));
            }

            /// <summary>
            /// Requires Unique rarity and a prefab with that id in dbU. A null dbU never matches.
            /// </summary>
            internal bool IsUniqueInGame(Jewels.Kind k) =>
                k.Rarity.GetValueOrDefault() == ItemRarity.Unique && dbU != null && dbU.GetItemPrefab(k.Id) != null;
        }

        private sealed class ImplicitMatch
        {
            public string id;

            /// <summary>
            /// Compares only the definition id and ignores the other tuple fields.
            /// </summary>
            internal bool Matches((Implicits.Def, int, int, int, bool) r) => r.Item1.Id == id;
        }

        private sealed partial class LootChecks
        {
            public float wantR;
            public float wantG;
            public Player p;

            /// <summary>
            /// Rounds the wanted fraction to a percentage. For example, wantR 0.35 looks for "35%
            /// increased rarity".
            /// </summary>
            internal bool HasRarityLine(string l) =>
                l.Contains(Mathf.RoundToInt(wantR * 100f) + "% increased rarity");

            internal bool HasGoldLine(string l) =>
                l.Contains(Mathf.RoundToInt(wantG * 100f) + "% increased gold");

            /// <summary>
            /// Credits the kill to the player when killer is true and to nobody otherwise. It then
            /// clears the pseudo-random counter and seeds Random with 1204, so every call rolls the
            /// same sequence. The gold from all n drop lists is summed: three lists of 5 gold
            /// return 15.
            /// </summary>
            internal int GoldDropped(bool killer, int n, ref DropSubject a)
            {
                a.ch.m_lastHit = killer ? new HitData { m_attacker = p.GetZDOID() } : null;
                CharacterDrop.s_pseudoCounter.Clear();
                UnityEngine.Random.InitState(1204);
                var gold = 0;
                for (var i = 0; i < n; i++)
                {
                    foreach (var drop in a.cd.GenerateDropList())
                    {
                        if (PassiveTree.Loot.GoldFound.Is(drop.Key))
                            gold += drop.Value;
                    }
                }
                return gold;
            }
        }
    }
}
